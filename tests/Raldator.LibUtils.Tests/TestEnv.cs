using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Raldator.LibUtils.Tests
{
	/// <summary>The test machine's folders, fonts and database, as the README sets them up.</summary>
	public static class TestEnv
	{
		public const string Root = "/tmp/raldator-tests";
		static bool s_bFolders, s_bDatabase;

		/// <summary>The repository's root folder (holds Raldator.LibUtils.csproj).</summary>
		public static string RepoRoot
		{
			get
			{
				// The trailing '/' is trimmed, since GetDirectoryName of "/a/b/" is "/a/b" and the
				// walk would never move up.
				string s = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(s, "Raldator.LibUtils.csproj"))) s = Path.GetDirectoryName(s.TrimEnd('/'));
				return s;
			}
		}

		/// <summary>A fresh folder under the tests' temporary root.</summary>
		public static string NewFolder(string _sName)
		{
			Folders();
			// Eight hex digits of a new GUID keep folders with the same name apart.
			string s = Path.Combine(Root, "work", _sName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(s);
			return s;
		}

		/// <summary>Settings' folders under the temporary root; windir/Fonts holding Debian's Liberation fonts under Windows' names; custcode.ttf placeholder.</summary>
		public static void Folders()
		{
			// The flag is set only after every copy, so a failed call is tried again on the next
			// one.
			if (s_bFolders) return;
			foreach (string s in new[] { "data", "logs", "templates", "organisations", "csv", "work", "windir/Fonts" })
				Directory.CreateDirectory(Path.Combine(Root, s));
			const string lib = "/usr/share/fonts/truetype/liberation/";
			File.Copy(lib + "LiberationSans-Regular.ttf", Path.Combine(Root, "windir/Fonts/arial.ttf"), true);
			File.Copy(lib + "LiberationSans-Bold.ttf", Path.Combine(Root, "windir/Fonts/arialbd.ttf"), true);
			File.Copy(lib + "LiberationMono-Regular.ttf", Path.Combine(Root, "data/custcode.ttf"), true); // placeholder for the RM4SCC font
			// windir points at the folder that holds Fonts.
			Environment.SetEnvironmentVariable("windir", Path.Combine(Root, "windir"));
			s_bFolders = true;
		}

		/// <summary>Sets an appSettings value of the running test program, as a caller's own .config would hold it ("" or null removes it).</summary>
		public static void SetSetting(string _sKey, string _sValue)
		{
			const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
			string s = ConfigurationManager.AppSettings[_sKey]; // loads Mono's configuration, which builds AppSettings from it on each read
			// Mono's ConfigurationManager holds its configuration system in a private static
			// field; the Configuration it wraps is taken from that. First throws if either field
			// is not there.
			object sys = typeof(ConfigurationManager).GetFields(BF).First(f => f.FieldType.Name == "IInternalConfigSystem").GetValue(null);
			var cfg = (Configuration)sys.GetType().GetFields(BF).First(f => f.FieldType == typeof(Configuration)).GetValue(sys);
			// The key is removed before it is added again, so it never has two values.
			cfg.AppSettings.Settings.Remove(_sKey);
			if (!string.IsNullOrEmpty(_sValue)) cfg.AppSettings.Settings.Add(_sKey, _sValue);
		}

		/// <summary>Sets appSettings values (key, value, key, value ...) until disposed, then puts the earlier values back.</summary>
		public static IDisposable Settings(params string[] _asKeyValues)
		{
			var old = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < _asKeyValues.Length; i += 2)
			{
				// The earlier value is taken before it is changed; it is null when the key was
				// absent, so restoring removes the key again.
				old.Add(new KeyValuePair<string, string>(_asKeyValues[i], ConfigurationManager.AppSettings[_asKeyValues[i]]));
				SetSetting(_asKeyValues[i], _asKeyValues[i + 1]);
			}
			return new Restore(() => old.ForEach(kv => SetSetting(kv.Key, kv.Value)));
		}

		/// <summary>The tracer's level and file as they are now, put back (and its callbacks cleared) when disposed.</summary>
		public static IDisposable KeepTracer()
		{
			FenveviaTracer.Level level = FenveviaTracer.TraceLevel;
			string sFile = FenveviaTracer.FileName;
			return new Restore(() =>
			{
				FenveviaTracer.TraceLevel = level;
				FenveviaTracer.FileName = sFile;
				// Callbacks are cleared, not put back to what they were.
				FenveviaTracer.SetErrorCallbackDelegate(null);
				FenveviaTracer.SetExceptionCallbackDelegate(null);
			});
		}

		/// <summary>British culture on the test's thread (dates, pounds), as the library's users run it.</summary>
		public static void BritishCulture()
		{
			Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");
		}

		sealed class Restore : IDisposable
		{
			readonly Action m_Action;
			public Restore(Action _Action) { m_Action = _Action; }
			public void Dispose() { m_Action(); }
		}

		/// <summary>A new request's context (NewContext) signed in as a web user, its session holding the values (key, value ...).</summary>
		public static HttpSessionState NewSession(params object[] _aKeyValues)
		{
			HttpContext ctx = NewContext();
			ctx.User = new GenericPrincipal(new GenericIdentity("web"), new string[0]);
			for (int i = 0; i < _aKeyValues.Length; i += 2) ctx.Session[(string)_aKeyValues[i]] = _aKeyValues[i + 1];
			return ctx.Session;
		}

		/// <summary>
		/// An HttpContext with an in-process session, made the way ASP.NET hands them to the code, and set as HttpContext.Current.
		/// Under Mono the first HttpRequest puts System.Web's configuration system in place of the program's .config: it is put back.
		/// </summary>
		public static HttpContext NewContext()
		{
			// The field is found and read before the first HttpRequest replaces it. Reading
			// ServerID first makes sure the saved value is the program's own configuration system.
			FieldInfo fi = typeof(ConfigurationManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static).First(f => f.FieldType.Name == "IInternalConfigSystem");
			string s = ConfigurationManager.AppSettings["ServerID"];
			object cfg = fi.GetValue(null);
			try
			{
				var ctx = new HttpContext(new HttpRequest("default.aspx", "http://localhost/default.aspx", ""), new HttpResponse(new StringWriter()));
				// A 20-minute, new, writable in-process session that uses cookies.
				SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
					new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
				HttpContext.Current = ctx;
				return ctx;
			}
			finally { fi.SetValue(null, cfg); }
		}

		/// <summary>Recreates the database raldator_test and loads db/raldator.sql into it (once per run).</summary>
		public static void Database()
		{
			Folders();
			// Folders runs first even when the database already exists; the database is rebuilt
			// once per process.
			if (s_bDatabase) return;
			// With no input file the statements go on the command line with -e.
			Mysql("-e \"DROP DATABASE IF EXISTS raldator_test; CREATE DATABASE raldator_test\"", null);
			Mysql("raldator_test", Path.Combine(RepoRoot, "db", "raldator.sql"));
			s_bDatabase = true;
		}

		/// <summary>Runs SQL text against raldator_test.</summary>
		public static void Sql(string _sSql) { Query(_sSql); }

		/// <summary>Runs SQL text against raldator_test and returns the rows it prints (tab-separated, no header line), trimmed.</summary>
		public static string Query(string _sSql)
		{
			Database();
			string f = Path.Combine(Root, "work", Guid.NewGuid().ToString("N") + ".sql");
			File.WriteAllText(f, _sSql);
			// -N leaves out column names and -B prints tab-separated rows.
			return Mysql("-N -B raldator_test", f).Trim();
		}

		static string Mysql(string _sArgs, string _sInputFile)
		{
			var psi = new ProcessStartInfo("mysql", "-h localhost -u raldator -praldator " + _sArgs)
			{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
			using (Process p = Process.Start(psi))
			{
				if (_sInputFile != null) p.StandardInput.Write(File.ReadAllText(_sInputFile));
				// stdin is closed so mysql sees the end of its input.
				p.StandardInput.Close();
				string sOut = p.StandardOutput.ReadToEnd();
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				// A non-zero exit throws with mysql's error text.
				if (p.ExitCode != 0) throw new Exception("mysql: " + err);
				return sOut;
			}
		}
	}
}
