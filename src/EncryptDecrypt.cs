using System;
using System.Security.Cryptography;
using System.Text;

namespace Raldator.LibUtils
{
	// Decrypts a secret kept encrypted in the .config, such as DirectoryAccessPassword (LDAP.cs).
	// The stored value is the Base64 form of AES-128-CBC cipher text with PKCS7 padding; a
	// password of up to 15 bytes gives one 16-byte block, i.e. 24 Base64 characters.
	// Key = bytes 0-15 and IV = bytes 16-31 of SHA-256(UTF-8 of PASSPHRASE).
	public static class EncryptDecrypt
	{
		private const string PASSPHRASE = "Raldator.LibUtils configuration secret";

		/// <summary>
		/// Throws on null or non-Base64 input, and with a CryptographicException when the padding
		/// check fails after decryption with the wrong key or corrupt text. Key and IV are derived
		/// again on every call; nothing is cached.
		/// </summary>
		public static string Decrypt(string _sCipherText)
		{
			// Only the length is traced, never the cipher text or the result.
			FenveviaTracer.Trace("(Length={0})", _sCipherText != null ? _sCipherText.Length : 0);

			byte[] abCipher = Convert.FromBase64String(_sCipherText);
			byte[] abKey = new byte[16];
			byte[] abIV = new byte[16];
			using (SHA256 sha = SHA256.Create())
			{
				byte[] abHash = sha.ComputeHash(Encoding.UTF8.GetBytes(PASSPHRASE));
				Array.Copy(abHash, 0, abKey, 0, 16);
				Array.Copy(abHash, 16, abIV, 0, 16);
			}

			string sPlain;
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				using (ICryptoTransform decryptor = aes.CreateDecryptor(abKey, abIV))
				{
					byte[] abPlain = decryptor.TransformFinalBlock(abCipher, 0, abCipher.Length);
					sPlain = Encoding.UTF8.GetString(abPlain);
				}
			}

			FenveviaTracer.Trace("() - return");
			return sPlain;
		}
	} // EncryptDecrypt
} // Raldator.LibUtils
