namespace Raldator.LibUtils
{
    using System.Data.OleDb;
    using System.Security.Principal;
    using System.Web;
    using System.Web.UI;
    using System.Windows.Forms;
    using System.Xml.Xsl;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using Allies.PostCoderNet;
    using System.Net.Mail;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

	// Helpers shared by the library: temporary files, forced file moves and copies, file names,
	// HTML encoding, hashing, and a few facts about the running program.
	public static class Utils
	{
		/// <summary>
		/// IsLocalTempFileName accepts only names that start with this prefix.
		/// </summary>
		private const string LOCAL_TEMP_FILE_PREFIX = "rlt_";

		// Characters that may not appear in a file name on Windows (and so, for names that
		// travel between servers, anywhere).
		private static readonly char[] m_acIllegalFilenameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

		// How two paths of one file compare: ignoring case on Windows, whose file systems do; exactly
		// on Unix (Mono on Linux), where names differing only in case are different files.
		private static readonly StringComparison m_PathComparison = Environment.OSVersion.Platform == PlatformID.Unix ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

		#region PDF
		// Opens a PDF for reading. The reader reads the whole file into memory, so the file is
		// not held open; callers Close() the reader. _bPartial (read pages as needed) is
		// accepted for the callers' sake; reading whole serves every caller.
		public static PdfReader CreatePdfReaderFromRandomAccessFileOrArray(string _sFileName, bool _bPartial = false)
		{
			FenveviaTracer.Trace("(_sFileName={0}, _bPartial={1})", _sFileName, _bPartial);
			PdfReader reader = new PdfReader(_sFileName);
			FenveviaTracer.Trace("() - return");
			return reader;
		}
		#endregion PDF

		#region Temporary files
		// The local folder for temporary files: <system temp folder>/Raldator.LibUtils.
		private static string LocalTempFolder
		{
			// This is a full path, so IsLocalTempFileName can compare it as text with another full
			// path.
			get { return Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Raldator.LibUtils")); }
		}

		// A new, unique path in LocalTempFolder (created if need be) with the extension given
		// (e.g. ".pdf"). The file itself is not created.
		public static string GetLocalTempFileName(string _sExtension)
		{
			// The folder is created on every call, so a folder removed since the last call is made
			// again.
			CreateDirectoryIfNotExists(LocalTempFolder);
			// The GUID is written as 32 hex digits with no hyphens, e.g. rlt_<32 hex digits>.pdf.
			// The extension is appended as given, so it must include its dot.
			return Path.Combine(LocalTempFolder, LOCAL_TEMP_FILE_PREFIX + Guid.NewGuid().ToString("N") + _sExtension);
		}

		// True if _sFileName is a path GetLocalTempFileName gave.
		public static bool IsLocalTempFileName(string _sFileName)
		{
			// Null or empty gives false before GetFullPath is reached. A relative path is resolved
			// against the current directory.
			return _sFileName.NotEmpty()
				&& Path.GetFileName(_sFileName).StartsWith(LOCAL_TEMP_FILE_PREFIX, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(Path.GetDirectoryName(Path.GetFullPath(_sFileName)), LocalTempFolder, StringComparison.OrdinalIgnoreCase);
		}
		#endregion Temporary files

		#region Files and folders
		public static void CreateDirectoryIfNotExists(string _sFolder)
		{
			// Null or empty does nothing, so a null or "" directory name from
			// Path.GetDirectoryName is passed over.
			if (_sFolder.NotEmpty() && !Directory.Exists(_sFolder))
			{
				Directory.CreateDirectory(_sFolder);
			}
		}

		// Moves _sSource to _sDest, replacing a file already there (even a read-only one) and
		// creating the destination folder if need be.
		public static void FileForceMove(string _sSource, string _sDest)
		{
			FenveviaTracer.Trace("(_sSource={0}, _sDest={1})", _sSource, _sDest);
			// Moving a file onto itself is skipped, because otherwise PrepareDestination would
			// delete the source before the move.
			if (!string.Equals(Path.GetFullPath(_sSource), Path.GetFullPath(_sDest), m_PathComparison))
			{
				// File.Move throws if the destination exists, so it is removed first. If the move
				// then fails, the old destination stays deleted.
				PrepareDestination(_sDest);
				File.Move(_sSource, _sDest);
			}
			FenveviaTracer.Trace("() - return");
		}

		// Copies _sSource to _sDest, replacing a file already there (even a read-only one) and
		// creating the destination folder if need be.
		public static void FileForceCopy(string _sSource, string _sDest)
		{
			FenveviaTracer.Trace("(_sSource={0}, _sDest={1})", _sSource, _sDest);
			// The same path is skipped, as in FileForceMove, because deleting the destination
			// would delete the source.
			if (!string.Equals(Path.GetFullPath(_sSource), Path.GetFullPath(_sDest), m_PathComparison))
			{
				PrepareDestination(_sDest);
				// Overwrite alone fails on a read-only destination, so PrepareDestination has
				// already removed it.
				File.Copy(_sSource, _sDest, true);
			}
			FenveviaTracer.Trace("() - return");
		}

		// Copies _sSource into _sFolder under the same name, replacing a file already there.
		public static void FileForceCopyToFolder(string _sSource, string _sFolder)
		{
			FileForceCopy(_sSource, Path.Combine(_sFolder, Path.GetFileName(_sSource)));
		}

		private static void PrepareDestination(string _sDest)
		{
			// GetFullPath comes first, so a bare name like a.pdf gives the current directory
			// rather than "".
			CreateDirectoryIfNotExists(Path.GetDirectoryName(Path.GetFullPath(_sDest)));
			if (File.Exists(_sDest))
			{
				// File.Delete refuses a read-only file, and Normal clears that attribute.
				File.SetAttributes(_sDest, FileAttributes.Normal);
				File.Delete(_sDest);
			}
		}

		// The file name with "_<submit code>" put before its extension, e.g. C:\x\letter.pdf and
		// AB12CD -> C:\x\letter_AB12CD.pdf. No submit code: the name unchanged.
		public static string AppendSubmitCodeToFilename(string _sFileName, string _sSubmitCode)
		{
			// A blank submit code counts as none. A null file name comes back null.
			if (_sFileName.IsEmpty() || string.IsNullOrWhiteSpace(_sSubmitCode))
				return _sFileName;
			// A bare name gives an empty directory, and Combine then keeps it bare: letter.pdf ->
			// letter_AB12CD.pdf. The code is trimmed and made legal, so A/B becomes A_B.
			return Path.Combine(Path.GetDirectoryName(_sFileName),
				Path.GetFileNameWithoutExtension(_sFileName) + "_" + MakeLegalFilename(_sSubmitCode.Trim()) + Path.GetExtension(_sFileName));
		}

		// _sName with each character not allowed in a file name (and each control character)
		// replaced by '_', and trailing dots and spaces dropped.
		public static string MakeLegalFilename(string _sName)
		{
			if (_sName.IsEmpty())
				return "";
			StringBuilder sb = new StringBuilder(_sName.Length);
			foreach (char c in _sName)
			{
				// Control characters (tab, newline, NUL) are replaced as well.
				sb.Append(char.IsControl(c) || Array.IndexOf(m_acIllegalFilenameChars, c) >= 0 ? '_' : c);
			}
			// Windows drops trailing dots and spaces from a name, so they are cut here: "x. ." ->
			// "x".
			string sLegal = sb.ToString().TrimEnd('.', ' ');
			// The result is never empty for non-empty input: "..." -> "_".
			return sLegal.NotEmpty() ? sLegal : "_";
		}

		public static string GetFileAsBase64String(string _sFileName)
		{
			FenveviaTracer.Trace("(_sFileName={0})", _sFileName);
			string sBase64 = Convert.ToBase64String(File.ReadAllBytes(_sFileName));
			FenveviaTracer.Trace("() - return [{0} characters]", sBase64.Length);
			return sBase64;
		}
		#endregion Files and folders

		#region Strings
		// HTML/XML-escapes a value (&, <, >, " and ') so it may stand in an attribute or text.
		public static string EncodeHTML(string _s)
		{
			return _s.IsEmpty() ? "" : WebUtility.HtmlEncode(_s);
		}

		// Turns HTML character references (&amp;, &#39;, &eacute; ...) back into characters.
		public static string DecodeHTML(string _s)
		{
			return _s.IsEmpty() ? "" : WebUtility.HtmlDecode(_s);
		}

		// True if one of the _cSeparator-separated values in _sDelimitedValues is in _list
		// (ignoring case and the spaces around each value). No values: false.
		public static bool StringListContainsOneOf(List<string> _list, string _sDelimitedValues, char _cSeparator)
		{
			if (_list == null || _sDelimitedValues.IsEmpty())
				return false;
			foreach (string sValue in _sDelimitedValues.Split(_cSeparator))
			{
				if (sValue.Trim().Length > 0 && _list.Has(sValue.Trim()))
					return true;
			}
			return false;
		}

		// A 64-bit hash of _s that is the same in every process and on every machine: the first
		// 8 bytes (big-endian) of the SHA-256 of its UTF-8 bytes. Null or empty: 0.
		public static long GetInt64Hash(string _s)
		{
			if (_s.IsEmpty())
				return 0;
			byte[] abHash;
			// A new SHA256 is made per call, since one instance must not be used by two threads at
			// once.
			using (SHA256 sha = SHA256.Create())
			{
				abHash = sha.ComputeHash(Encoding.UTF8.GetBytes(_s));
			}
			long lHash = 0;
			for (int i = 0; i < 8; i++)
			{
				// The bytes are read big-endian: bytes 01 02 .. 08 give 0x0102030405060708. All 64
				// bits are used, so a first byte of 0x80 or more makes the result negative.
				lHash = (lHash << 8) | abHash[i];
			}
			return lHash;
		}
		#endregion Strings

		#region The running program
		public static bool Is64BitWindows()
		{
			// This is true on a 64-bit operating system even when this process runs as 32-bit.
			return Environment.Is64BitOperatingSystem;
		}

		// True when the appSettings value "IsServer" is true (true, yes, y, 1, on).
		public static bool CurrentAssemblyIsServer
		{
			get { return new FenveviaConfigSettings()["IsServer"].IsTrue(); }
		}

		// Sets the current thread's priority from the setting _sConfigKey when it names a
		// ThreadPriority (Lowest, BelowNormal, Normal, AboveNormal, Highest, or its number);
		// otherwise leaves it as it is.
		public static void ChangeThreadPriority(string _sConfigKey)
		{
			FenveviaTracer.Trace("(_sConfigKey={0})", _sConfigKey);
			string sPriority = new FenveviaConfigSettings()[_sConfigKey].Trim();
			ThreadPriority priority;
			// TryParse also accepts any number, e.g. "9", which names no priority. IsDefined turns
			// it away and the priority stays as it is.
			if (Enum.TryParse(sPriority, true, out priority) && Enum.IsDefined(typeof(ThreadPriority), priority))
			{
				try
				{
					Thread.CurrentThread.Priority = priority;
					FenveviaTracer.Trace("() - priority set to {0}", priority);
				}
				catch (Exception _e)
				{
					// A refused change is logged, not thrown, and the thread keeps its old
					// priority.
					FenveviaTracer.Error(_e);
				}
			}
			FenveviaTracer.Trace("() - return");
		}
		#endregion The running program
	} // Utils
}
