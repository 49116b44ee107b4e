/*
 * Runs a loopback SMTP server for tests that records each mail it accepts, and parses recorded
 * mails into headers, a text body and attachment names. A background thread accepts one connection
 * at a time and runs the command loop. That loop gathers the envelope, may swap the stream for TLS
 * after STARTTLS, and on DATA appends a SmtpSinkMessage to a shared list under its lock, pulsing
 * any waiter. WaitForMessages blocks on that same lock. Dispose stops the thread, disposes the
 * IsServer setting handle and clears the cached EmailSets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Raldator.LibUtils.Tests
{
	/// <summary>One mail the sink received: the raw message, its envelope and its parts.</summary>
	public class SmtpSinkMessage
	{
		/// <summary>
		/// Filled in by Serve when the DATA command completes; Raw keeps the CRLF line ends and has
		/// dot-stuffing already removed.
		/// </summary>
		public string Raw = "", From = "", User = "";
		public List<string> Recipients = new List<string>();   // RCPT TO addresses
		public bool Secure;                                     // sent over STARTTLS
		public string To => Header(Raw, "To");
		public string Cc => Header(Raw, "Cc");
		public string Subject => Header(Raw, "Subject");
		public string Body { get { Parse(); return m_sBody; } }
		public List<string> AttachmentNames { get { Parse(); return m_Names; } }

		string m_sBody;
		List<string> m_Names;

		void Parse()
		{
			// A non-null m_Names marks the message as parsed, so the MIME walk runs once for both
			// Body and AttachmentNames.
			if (m_Names != null) return;
			m_Names = new List<string>();
			// Part returns null when the top entity is an attachment or no text part exists; Body
			// is then "".
			m_sBody = Part(Raw) ?? "";
		}

		// The text body of a MIME entity (the first text part); attachment names are collected on the way.
		string Part(string _sEntity)
		{
			int iSplit = _sEntity.IndexOf("\r\n\r\n");
			// The head keeps the CRLF of its last header line. For "A: b\r\n\r\nhi", iSplit is 4,
			// the head is "A: b\r\n" and the content is "hi".
			string sHead = iSplit < 0 ? _sEntity : _sEntity.Substring(0, iSplit + 2), sContent = iSplit < 0 ? "" : _sEntity.Substring(iSplit + 4);
			string sType = Header(sHead, "Content-Type"), sDisp = Header(sHead, "Content-Disposition");
			// A filename on Content-Disposition takes precedence over a name on Content-Type.
			string sName = Param(sDisp, "filename") ?? Param(sType, "name");
			// Any named part counts as an attachment, even if inline, and returns null so it is
			// never taken as the text body.
			if (sName != null || sDisp.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
			{
				m_Names.Add(sName ?? "");
				return null;
			}
			string sBoundary = Param(sType, "boundary");
			if (sBoundary != null)
			{
				string sText = null;
				// Skip(1) drops the preamble before the first delimiter; a piece starting with
				// "--" is what follows the closing "--boundary--".
				foreach (string sPart in sContent.Split(new[] { "--" + sBoundary }, StringSplitOptions.None).Skip(1))
				{
					if (sPart.StartsWith("--")) break;
					// Drops the CRLF ending the delimiter line. Nested multiparts recurse here.
					string s = Part(sPart.StartsWith("\r\n") ? sPart.Substring(2) : sPart);
					// The first non-null result wins, but the loop still visits later parts so
					// their attachment names are collected.
					if (sText == null) sText = s;
				}
				return sText;
			}
			Encoding enc = Charset(Param(sType, "charset"));
			string sCte = Header(sHead, "Content-Transfer-Encoding").ToLowerInvariant();
			if (sCte == "base64") return enc.GetString(Convert.FromBase64String(sContent.Trim()));
			// Soft line breaks are removed before decoding; _bWord is false, so underscores stay
			// as they are.
			if (sCte == "quoted-printable") return QDecode(sContent.Replace("=\r\n", ""), enc, false).TrimEnd('\r', '\n');
			return sContent.TrimEnd('\r', '\n');
		}

		/// <summary>A header's value (unfolded, encoded words decoded); "" if absent.</summary>
		public static string Header(string _sHead, string _sName)
		{
			int iEnd = _sHead.IndexOf("\r\n\r\n");
			// Unfolds continuation lines: a CRLF followed by a space or tab becomes one space.
			string sHead = (iEnd < 0 ? _sHead : _sHead.Substring(0, iEnd)).Replace("\r\n ", " ").Replace("\r\n\t", " ");
			// The first line whose name matches, followed by a colon, wins. Encoded words such as
			// "=?utf-8?Q?a_b?=" decode to "a b". Whitespace between two adjacent encoded words is
			// dropped.
			foreach (string sLine in sHead.Split(new[] { "\r\n" }, StringSplitOptions.None))
				if (sLine.StartsWith(_sName + ":", StringComparison.OrdinalIgnoreCase))
					return Regex.Replace(sLine.Substring(_sName.Length + 1).Trim(), @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=(\s+(?==\?))?",
						m => m.Groups[2].Value.ToUpperInvariant() == "B" ? Charset(m.Groups[1].Value).GetString(Convert.FromBase64String(m.Groups[3].Value))
							: QDecode(m.Groups[3].Value, Charset(m.Groups[1].Value), true));
			return "";
		}

		static string Param(string _sValue, string _sName)
		{
			// Requires the name at the start or after ';', so asking for "name" does not match
			// "filename". Group 2 is a quoted value: boundary="x y" gives "x y".
			Match m = Regex.Match(_sValue, @"(?:^|;)\s*" + _sName + @"\s*=\s*(""([^""]*)""|[^;\s]+)", RegexOptions.IgnoreCase);
			return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value) : null;
		}

		static Encoding Charset(string _s)
		{
			// A null or unknown charset falls back to UTF-8.
			try { return _s == null ? Encoding.UTF8 : Encoding.GetEncoding(_s); } catch { return Encoding.UTF8; }
		}

		static string QDecode(string _s, Encoding _enc, bool _bWord)
		{
			var ab = new List<byte>();
			for (int i = 0; i < _s.Length; i++)
			{
				// "=XX" with two hex digits becomes one byte. Other chars are cast to a byte; '_'
				// means space only inside encoded words.
				if (_s[i] == '=' && i + 2 < _s.Length && Uri.IsHexDigit(_s[i + 1]) && Uri.IsHexDigit(_s[i + 2])) { ab.Add(Convert.ToByte(_s.Substring(i + 1, 2), 16)); i += 2; }
				else ab.Add((byte)(_bWord && _s[i] == '_' ? ' ' : _s[i]));
			}
			return _enc.GetString(ab.ToArray());
		}
	}

	/// <summary>
	/// A small SMTP server on 127.0.0.1 (a free port) that keeps every mail it is sent.
	/// It offers STARTTLS (a self-signed certificate made with openssl) and AUTH PLAIN (any password).
	/// Bounded: one connection at a time, 10 s timeouts, 100 messages, 10 MB a message.
	/// using (var sink = new SmtpSink().ServeEmailTypes()) { ...send...; var mails = sink.WaitForMessages(1); }
	/// </summary>
	public sealed class SmtpSink : IDisposable
	{
		/// <summary>
		/// 10 &lt;&lt; 20 is 10,485,760 bytes.
		/// </summary>
		const int MaxMessages = 100, MaxBytes = 10 << 20;
		readonly TcpListener m_Listener;
		readonly Thread m_Thread;
		readonly List<SmtpSinkMessage> m_Messages = new List<SmtpSinkMessage>();
		X509Certificate2 m_Cert;
		/// <summary>
		/// Volatile so the accept thread sees the flag set by Dispose.
		/// </summary>
		volatile bool m_bStop;
		IDisposable m_IsServer;

		public int Port { get; }

		public SmtpSink()
		{
			// Port 0 lets the OS choose a free port, read back on the next lines.
			m_Listener = new TcpListener(IPAddress.Loopback, 0);
			m_Listener.Start();
			Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
			// A background thread does not keep the test process alive.
			m_Thread = new Thread(AcceptLoop) { IsBackground = true };
			m_Thread.Start();
		}

		/// <summary>Points the test database's EmailType rows (0 standard, 1 SMS, 2 NHS secure) at this sink, turns the
		/// setting IsServer on until disposed (EmailSender reads the rows only then) and makes the library read the rows again.</summary>
		public SmtpSink ServeEmailTypes()
		{
			// No WHERE clause, so every EmailType row is redirected.
			TestEnv.Sql("UPDATE EmailType SET Server = '127.0.0.1', Port = " + Port + ";");
			m_IsServer = TestEnv.Settings("IsServer", "true");
			// Clearing the cache makes the library read the updated rows again.
			FenveviaEmailInfo.EmailSets = null;
			return this;
		}

		public List<SmtpSinkMessage> Messages { get { lock (m_Messages) return m_Messages.ToList(); } }

		/// <summary>Waits until _n messages have arrived (or the timeout passes); returns all received.</summary>
		public List<SmtpSinkMessage> WaitForMessages(int _n, int _TimeoutMs = 15000)
		{
			var sw = Stopwatch.StartNew();
			lock (m_Messages)
			{
				// Monitor.Wait releases the lock and wakes on PulseAll from Serve, or after 100 ms
				// to recheck the timeout. It returns fewer than _n messages if time runs out.
				while (m_Messages.Count < _n && sw.ElapsedMilliseconds < _TimeoutMs)
					Monitor.Wait(m_Messages, 100);
				return m_Messages.ToList();
			}
		}

		public void Dispose()
		{
			// Stopping the listener makes a blocked AcceptTcpClient throw; the catch sees m_bStop
			// and returns. Join is bounded because a live connection can block for up to the 10 s
			// timeouts.
			m_bStop = true;
			m_Listener.Stop();
			m_Thread.Join(2000);
			if (m_IsServer != null) { m_IsServer.Dispose(); FenveviaEmailInfo.EmailSets = null; }
		}

		void AcceptLoop()
		{
			while (!m_bStop)
			{
				// Any error in one connection, such as a timeout, bad base64 or an oversized
				// message, drops only that connection and the loop accepts again.
				try
				{
					using (TcpClient client = m_Listener.AcceptTcpClient())
					{
						client.ReceiveTimeout = client.SendTimeout = 10000;
						Serve(client.GetStream());
					}
				}
				catch (Exception) { if (m_bStop) return; }
			}
		}

		void Serve(Stream _stream)
		{
			Stream s = _stream;
			bool bSecure = false;
			string sUser = "", sFrom = "";
			var rcpts = new List<string>();
			Write(s, "220 sink ESMTP");
			string sLine;
			while ((sLine = ReadLine(s)) != null)
			{
				// "MAIL FROM:<a@b>" gives the command "MAIL" and the argument "FROM:<a@b>".
				string sCmd = sLine.Split(' ')[0].ToUpperInvariant(), sArg = sLine.Length > sCmd.Length ? sLine.Substring(sCmd.Length + 1).Trim() : "";
				// STARTTLS is only offered before TLS is up; "250-" marks continuation lines of a
				// multiline reply.
				if (sCmd == "EHLO") Write(s, "250-sink\r\n" + (bSecure ? "" : "250-STARTTLS\r\n") + "250-AUTH PLAIN\r\n250 SIZE " + MaxBytes);
				else if (sCmd == "HELO" || sCmd == "NOOP") Write(s, "250 OK");
				else if (sCmd == "STARTTLS")
				{
					Write(s, "220 Go ahead");
					var ssl = new SslStream(s, false);
					// No client certificate is requested and revocation is not checked.
					ssl.AuthenticateAsServer(Certificate(), false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
					s = ssl;
					bSecure = true;
				}
				else if (sCmd == "AUTH")
				{
					// Skips the six characters "PLAIN " without checking the mechanism; with no
					// initial response it prompts with 334 and reads one line.
					string sResp = sArg.Length > 6 ? sArg.Substring(6).Trim() : null;
					if (sResp == null) { Write(s, "334 "); sResp = ReadLine(s) ?? ""; }
					// A PLAIN response is authzid NUL user NUL password, so a[1] is the user; the
					// password is ignored.
					string[] a = Encoding.UTF8.GetString(Convert.FromBase64String(sResp)).Split('\0');
					sUser = a.Length > 1 ? a[1] : "";
					Write(s, "235 Authenticated");
				}
				else if (sCmd == "MAIL") { sFrom = Address(sArg); rcpts.Clear(); Write(s, "250 OK"); }
				else if (sCmd == "RCPT") { rcpts.Add(Address(sArg)); Write(s, "250 OK"); }
				else if (sCmd == "RSET") { rcpts.Clear(); Write(s, "250 OK"); }
				else if (sCmd == "DATA")
				{
					Write(s, "354 End with <CRLF>.<CRLF>");
					var sb = new StringBuilder();
					// A lone "." ends the data, and a leading dot is removed to undo dot-stuffing.
					while ((sLine = ReadLine(s)) != null && sLine != ".")
					{
						// Checked before each append, so a message can pass MaxBytes by up to one
						// line before this throws.
						if (sb.Length > MaxBytes) throw new IOException("message too large");
						sb.Append(sLine.StartsWith(".") ? sLine.Substring(1) : sLine).Append("\r\n");
					}
					lock (m_Messages)
					{
						// Past MaxMessages mails are dropped, but the client still gets 250 and
						// waiters are still pulsed.
						if (m_Messages.Count < MaxMessages)
							m_Messages.Add(new SmtpSinkMessage { Raw = sb.ToString(), From = sFrom, User = sUser, Recipients = rcpts.ToList(), Secure = bSecure });
						Monitor.PulseAll(m_Messages);
					}
					rcpts.Clear();
					Write(s, "250 Queued");
				}
				else if (sCmd == "QUIT") { Write(s, "221 Bye"); return; }
				else Write(s, "502 Not implemented");
			}
		}

		static string Address(string _sArg)
		{
			Match m = Regex.Match(_sArg, "<([^>]*)>");
			// Without angle brackets, takes the trimmed text after the colon.
			return m.Success ? m.Groups[1].Value : _sArg.Substring(_sArg.IndexOf(':') + 1).Trim();
		}

		static void Write(Stream _s, string _sReply)
		{
			byte[] ab = Encoding.ASCII.GetBytes(_sReply + "\r\n");
			_s.Write(ab, 0, ab.Length);
			_s.Flush();
		}

		// One line without its CRLF, read byte by byte (nothing is buffered past it, so STARTTLS can take the stream over).
		static string ReadLine(Stream _s)
		{
			var ab = new List<byte>();
			int b;
			while ((b = _s.ReadByte()) >= 0 && b != '\n')
			{
				// Caps one line at about 100000 bytes.
				if (ab.Count > 100000) throw new IOException("line too long");
				ab.Add((byte)b);
			}
			// Null only at end of stream with nothing read; a final partial line is returned.
			if (b < 0 && ab.Count == 0) return null;
			return Encoding.UTF8.GetString(ab.ToArray()).TrimEnd('\r');
		}

		// A self-signed certificate for 127.0.0.1, made once with the openssl command.
		X509Certificate2 Certificate()
		{
			// Made once per sink and reused on later STARTTLS commands.
			if (m_Cert != null) return m_Cert;
			string sDir = Path.Combine(Path.GetTempPath(), "smtpsink-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			try
			{
				// Needs /bin/sh and openssl; the pass "sink" must match the password used when
				// loading below.
				var psi = new ProcessStartInfo("/bin/sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 2 -keyout k.pem -out c.pem" +
					" && openssl pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:sink -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1\"")
					{ WorkingDirectory = sDir, UseShellExecute = false, RedirectStandardError = true };
				using (Process p = Process.Start(psi))
				{
					// Reads stderr fully before WaitForExit, so a full pipe cannot stall openssl.
					string sErr = p.StandardError.ReadToEnd();
					p.WaitForExit();
					if (p.ExitCode != 0) throw new Exception("openssl: " + sErr);
				}
				// Loaded from bytes, so the temporary directory can be deleted in the finally
				// block.
				return m_Cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(sDir, "c.pfx")), "sink");
			}
			finally { Directory.Delete(sDir, true); }
		}
	}
}
