/*
 * Provides one process-wide logger that appends lines to a single file, each stamped with date,
 * time, thread and calling method, and filtered by a level where Off < Error < Info < Trace. Init
 * sets the level and the file, either from a plain pair or from a "{level}path" string.
 * CheckForNewFile rotates the file by size and prunes old copies. Every write goes through m_Lock,
 * and the Error overloads also forward messages to optional callbacks, which is how
 * FenveviaExceptionMonitor gathers exceptions.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;





namespace Raldator.LibUtils
// ----------------------------------------------------------------------------
//    FenveviaTracer
//  ----------------------------------------------------------------------------
{
	public class FenveviaTracer {

        public const int MAX_SQL_PARAM_LENGTH = 250;

       
		/// <summary>
		/// Numeric order matters: each method writes when TraceLevel is at least its own level, so
		/// Info enables Info and Error output but not Trace.
		/// </summary>
		public enum Level {Off = 0, Error = 1, Info = 2, Trace = 3}
		
		public static string FileName = null;
		public static Level TraceLevel = Level.Off;
		/// <summary>
		/// Events counts formatted lines and Errors counts Error calls; Init resets both.
		/// </summary>
		public static int Events {get;set;}
		public static int Errors {get;set;}
		
		protected static Object m_Lock = new Object();
		
		[DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
		extern static IntPtr GetCurrentThreadId();
		
		
		
		public static void Init(string _sLevel, string _sFilename, bool _bForceNewFile=false)
		{
			try {
				Monitor.Enter(m_Lock);
				
				if (_sLevel.NotEmpty()) {
					// An unrecognised level name leaves TraceLevel unchanged, and an empty file
					// name keeps the previous FileName.
					if      (_sLevel.Is("error")) TraceLevel = Level.Error;
					else if (_sLevel.Is("info" )) TraceLevel = Level.Info;
					else if (_sLevel.Is("trace")) TraceLevel = Level.Trace;
					else if (_sLevel.Is("off"  )) TraceLevel = Level.Off;
				}
				if (_sFilename.NotEmpty()) {
					FileName = _sFilename;
				}
				
				// Rotation is checked before the INIT line is written, so a forced new file starts
				// with that line.
				CheckForNewFile(FileName, _bForceNewFile);
				
				if (TraceLevel != Level.Off)
					File.AppendAllText(FileName, format("INIT  ", " ** RaldatorTracer Init(Level=" + TraceLevel + ")"));
				
				Events = 0;
				Errors = 0;
			}
			catch {}
			finally {
				Monitor.Exit(m_Lock);
			}
		}
		public static void Init(NameValueCollection _appSettings, bool _bForceNewFile=false) {
			// Reads only the TraceFile setting, which takes the same form as the string overload
			// below.
			Init(_appSettings.Get("TraceFile"), _bForceNewFile);
		}
		public static void Init(string _sInitInfo, bool _bForceNewFile=false) {
			try {
				string sLevel = "off";
				string sFilename = _sInitInfo;
				if (_sInitInfo.NotEmpty()) {
					sLevel = "trace";
					// "{info}app.log" yields level info and, since it has no backslash, a path
					// under ProductSettings.LogFolder whose folder is created. A plain non-empty
					// string is taken as the file with level trace, while an empty one selects off
					// and keeps the current file. Without a closing brace the Substring call
					// throws and nothing changes.
					if (_sInitInfo.StartsWith("{")) {
						int brace = sFilename.IndexOf("}");
						sLevel    = sFilename.Substring(1, brace-1);
						sFilename = sFilename.Substring(brace+1);
						if (sFilename.IndexOf(@"\") < 0) {
							sFilename = Path.Combine(ProductSettings.LogFolder, sFilename);
						}
						Utils.CreateDirectoryIfNotExists(Path.GetDirectoryName(sFilename));
					}
				}
				Init(sLevel, sFilename, _bForceNewFile);
			}
			catch {}
		}

		
		public static void CheckForNewFile(string _sFilename, bool _bForceNewFile) {
			// Sizes are in megabytes, clamped to 4..50 (a missing or unreadable setting gives 4),
			// and the kept-file count is clamped to 10..50. The method works on the static
			// FileName.
			int iMaxSize = 0;
			int.TryParse(ConfigurationManager.AppSettings["Max TraceFile Size"], out iMaxSize);
			int iMaxFiles = 0;
			int.TryParse(ConfigurationManager.AppSettings["Max TraceFiles"], out iMaxFiles);

			int iMaxTraceFileSizeMB = Math.Min(Math.Max(4, iMaxSize),50);
			FileInfo oTraceFileInfo = new FileInfo(FileName);
			if (oTraceFileInfo.Exists && (_bForceNewFile || oTraceFileInfo.Length > iMaxTraceFileSizeMB  * 1024 * 1024)) {
				// Create new one
				string sNewfile = FileName.Replace(Path.GetExtension(FileName), " " + DateTime.Now.ToString("u").Replace("Z","").Replace(':','.')) + Path.GetExtension(FileName);
				File.Move(FileName, sNewfile);
				DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(FileName));
				FileInfo[] aFiles = dir.GetFiles(Path.GetFileNameWithoutExtension(FileName) + "*");
				int iOldFilesLimit = Math.Min(Math.Max(10,iMaxFiles),50);
				// At most one file is deleted per rotation: the first by name, which is the oldest
				// copy.
				if (aFiles.Length > iOldFilesLimit) {
					Array.Sort(aFiles, (FileInfo f1, FileInfo f2)=>{return f1.Name.CompareTo(f2.Name);});
					aFiles[0].Delete();
				}
			}
		}
		
		public static void RefreshAppSettingsTraceLevel(FenveviaConfigSettings _CFG=null, string _sCfgElement="TraceFile") {
			try {
				if (_CFG == null) {
					_CFG = new FenveviaConfigSettings(System.Reflection.Assembly.GetCallingAssembly().Location + ".config");
				}
				string sDesiredSetting = _CFG[_sCfgElement];
				if (sDesiredSetting.NotEmpty()) {
					// Only a braced setting can change the level. Init runs with a forced new file
					// only when the braced level differs by name from the current one, as with
					// "{info}" while at Trace. Any non-empty setting still triggers a size check.
					if (sDesiredSetting.StartsWith("{")) {
						int brace = sDesiredSetting.IndexOf("}");
						string sDesiredLevelOnly = sDesiredSetting.Substring(1, brace-1);
						if (!sDesiredLevelOnly.Is(TraceLevel.ToString())) {
							Init(sDesiredSetting, true);
						}
					}
					CheckForNewFile(FileName, false);
				}
			}
			catch {}
		}
		
		
		public static void Trace(string _sMsg) {
			if (TraceLevel >= Level.Trace) {
				try {
					Monitor.Enter(m_Lock);
					
					File.AppendAllText(FileName, format("TRACE ", _sMsg));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Trace(string _sFormat, params object[] _aValues) {
			if (TraceLevel >= Level.Trace) {
				try {
					Monitor.Enter(m_Lock);

					string sMsg = string.Format(_sFormat, _aValues);
					File.AppendAllText(FileName, format("TRACE ", sMsg));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Trace(SqlCommand _Cmd) {
			if (TraceLevel >= Level.Trace) {
				try {
					Monitor.Enter(m_Lock);

					// Parameters whose names match @password are masked, and values over
					// MAX_SQL_PARAM_LENGTH characters are cut and end with "...".
					StringBuilder sMsg = new StringBuilder("() - " + _Cmd.CommandText + "(");
					foreach (SqlParameter parm in _Cmd.Parameters) {
						if      (parm.ParameterName.Has("@password"))      {sMsg.Append("@password=********, ");}
						else {
							string sVal = (parm.Value != null ? parm.Value.ToString() : "(null)");
							if (sVal.Length > MAX_SQL_PARAM_LENGTH) {
								sVal = sVal.Left(MAX_SQL_PARAM_LENGTH) + "...";
							}
							sMsg.Append(string.Format("{0}={1}, ", parm.ParameterName, sVal));
						}
					}
					// The "]]" marker lets the trailing comma be removed: two parameters give "()
					// - dbo.P(@A=1, @B=2)", and none give "() - dbo.P()".
					sMsg.Append(_Cmd.Parameters.Count > 0 ? "]]" : ")");
					File.AppendAllText(FileName, format("TRSQL ", sMsg.ToString().Replace(", ]]", ")")));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Trace(HttpSessionState _Session) {
			if (TraceLevel >= Level.Trace) {
				try {
					Monitor.Enter(m_Lock);

					StringBuilder sMsg = new StringBuilder("() - Session");
					for (int ii=0; ii < _Session.Keys.Count; ii++) {
						string sKey = _Session.Keys.Get(ii);
						// Line breaks in values become "||" so the session stays on one log line;
						// a null value throws and the whole entry is dropped.
						sMsg.Append("[" + sKey + "=" + _Session[sKey].ToString().Replace("\r\n", "||") + "]");
					}
					sMsg.Append(".");
					File.AppendAllText(FileName, format("TRACE ", sMsg.ToString()));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Info(string _sMsg) {
			if (TraceLevel >= Level.Info) {
				try {
					Monitor.Enter(m_Lock);
					
					File.AppendAllText(FileName, format("INFO  ", _sMsg));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Info(string _sFormat, params object[] _aValues) {
			if (TraceLevel >= Level.Info) {
				try {
					Monitor.Enter(m_Lock);

					string sMsg = string.Format(_sFormat, _aValues);
					File.AppendAllText(FileName, format("INFO  ", sMsg));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Info(Exception _Ex) {
			if (TraceLevel >= Level.Info) {
				try {
					Monitor.Enter(m_Lock);
					
					File.AppendAllText(FileName, format("XINFO ", " **" + _Ex.Message));
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		
		public static void Error(string _sMsg) {
			if (TraceLevel >= Level.Error) {
				try {
					Monitor.Enter(m_Lock);
					
					File.AppendAllText(FileName, format("ERROR ", _sMsg));
					Errors++;
					// Callbacks run on the calling thread while m_Lock is held, and their
					// exceptions are swallowed.
					if (m_ErrorCallback != null) {
						try {
							m_ErrorCallback(_sMsg);
						}
						catch {}
					}
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Error(string _sFormat, params object[] _aValues) {
			if (TraceLevel >= Level.Error) {
				try {
					Monitor.Enter(m_Lock);

					string sMsg = string.Format(_sFormat, _aValues);
					File.AppendAllText(FileName, format("ERROR ", sMsg));
					Errors++;
					if (m_ErrorCallback != null) {
						try {
							m_ErrorCallback(sMsg);
						}
						catch {}
					}
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}
		public static void Error(Exception _Ex) {
			if (TraceLevel >= Level.Error) {
				try {
					Monitor.Enter(m_Lock);
					
					File.AppendAllText(FileName, format("EXCEP ", "() **" + _Ex.ToString()));
					Errors++;
					// The file gets the full exception text, but the callback receives only its
					// Message.
					if (m_ExceptionCallback != null) {
						try {
							m_ExceptionCallback(_Ex.Message);
						}
						catch {}
					}
				}
				catch {}
				finally {
					Monitor.Exit(m_Lock);
				}
			}
		}

		
		protected static String format(string _sPrefix, string _sMsg) {
			StringBuilder sb = new StringBuilder();
			try {
				DateTime dt = DateTime.Now;
				// Each line starts with the short date, then a time and thread such as
				// 14:05:09.042 T001A, with the managed thread id in at least four hex digits.
				sb.Append(string.Format("{5} {0:D2}:{1:D2}:{2:D2}.{3:D3} T{4:X4} ", dt.Hour,dt.Minute,dt.Second,dt.Millisecond, Thread.CurrentThread.ManagedThreadId, dt.ToShortDateString()));
				sb.Append( _sPrefix);

				// Frame 2 skips format and the public method that called it, so the line names the
				// method that called the tracer.
				StackFrame frame = new StackFrame(2, false);
				sb.Append(frame.GetMethod().ReflectedType.FullName + "." + frame.GetMethod().Name);
					sb.Append(_sMsg);
				sb.Append("\r\n");
				Events++;
			}
			catch (Exception e) {
				sb.Append(_sPrefix + e.ToString());
			}
			return sb.ToString();
		}
		
		public static string TimeNow() {
			DateTime dt = DateTime.Now;
			return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", dt.Hour,dt.Minute,dt.Second,dt.Millisecond);
		}
		public static string TimeDiff(DateTime _dt) {
			DateTime dt = DateTime.Now;
			// Only the hour, minute, second and millisecond parts are shown, so a span of one day
			// and two hours prints as 02:00:00.000.
			TimeSpan tsSpan = dt.Subtract(_dt);
			return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", tsSpan.Hours,tsSpan.Minutes,tsSpan.Seconds,tsSpan.Milliseconds);
		}
		
		protected static ErrorCallbackDelegate     m_ErrorCallback     = null;
		protected static ExceptionCallbackDelegate m_ExceptionCallback = null;
		
		public    delegate void ErrorCallbackDelegate    (string _sMessage);
		public    delegate void ExceptionCallbackDelegate(string _sMessage);

		public static void SetErrorCallbackDelegate(ErrorCallbackDelegate _fn) {
			try {
				Monitor.Enter(m_Lock);
				
				m_ErrorCallback = _fn;
			}
			catch {}
			finally {
				Monitor.Exit(m_Lock);
			}
		}

		/// <summary>
		/// Taking m_Lock makes a new setting wait until any callback already running has returned.
		/// </summary>
		public static void SetExceptionCallbackDelegate(ExceptionCallbackDelegate _fn) {
			try {
				Monitor.Enter(m_Lock);
				
				m_ExceptionCallback = _fn;
			}
			catch {}
			finally {
				Monitor.Exit(m_Lock);
			}
		}
		
		

	}
}
