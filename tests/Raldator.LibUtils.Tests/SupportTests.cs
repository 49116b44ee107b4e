/*
 * Tests the tracer, the progress log, the insert-feeder map, plug-in loading by path and the
 * MyExtensions helpers. Each test runs on a fresh instance. It keeps the tracer's level and file
 * and puts them back on Dispose, so an Init in one test doesn't leak into the next. Tests that
 * change appSettings do so inside TestEnv.Settings scopes, and the values are restored when each
 * scope ends. The plug-in tests clear the loader's cached assembly before and after each run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.SessionState;
using System.Xml;
using Xunit;

namespace Raldator.LibUtils.Tests
{
	/// <summary>A plug-in as a host DLL would publish it: a public type with a public static factory.</summary>
	public class PlugIn
	{
		/// <summary>
		/// LoadDLL is given this method's name and calls it to make the instance.
		/// </summary>
		public static PlugIn Create() { return new PlugIn(); }
		/// <summary>
		/// A fixed text lets a test tell that the object came from this factory.
		/// </summary>
		public override string ToString() { return "plug-in instance"; }
	}

	/// <summary>Trace log, progress log, insert feeders, plug-in DLL and the MyExtensions rules they rest on.</summary>
	public class SupportTests : IDisposable
	{
		/// <summary>
		/// Captures the tracer's current level and file when the test instance is built. Dispose
		/// restores them and clears both callbacks.
		/// </summary>
		readonly IDisposable m_Tracer = TestEnv.KeepTracer();

		public SupportTests() { TestEnv.Folders(); }

		public void Dispose() { m_Tracer.Dispose(); }

		/// <summary>
		/// A missing file gives an empty array rather than throwing, and blank lines are dropped,
		/// so the counts cover written entries only.
		/// </summary>
		static string[] Lines(string _sFile) { return File.Exists(_sFile) ? File.ReadAllLines(_sFile).Where(s => s.Length > 0).ToArray() : new string[0]; }

		// LoadExternalDLL keeps the last assembly it loaded; each test here starts and ends without one.
		class DllCache : LoadExternalDLL { public static void Forget() { LoadedAssembly = null; } }

		// ---------------- trace log

		[Fact]
		public void TraceLog_InitFromLevelAndFile_WritesLinesOfThatLevel()
		{
			// A random name gives each run a file with no earlier lines in it.
			string sName = "l1-" + Guid.NewGuid().ToString("N") + ".log";
			// The part in braces sets the level. The rest is a file name that is resolved under
			// ProductSettings.LogFolder, as the next path shows.
			FenveviaTracer.Init("{info}" + sName);
			FenveviaTracer.Trace("hidden {0}", 1);
			FenveviaTracer.Info("shown {0}", 2);
			FenveviaTracer.Error("failed {0}", 3);

			string[] lines = Lines(Path.Combine(ProductSettings.LogFolder, sName));
			// The three lines are Init, Info and Error; the Trace call is below Info and writes
			// nothing.
			Assert.Equal(3, lines.Length);
			Assert.Contains(" INIT  ", lines[0]);
			Assert.EndsWith("RaldatorTracer Init(Level=Info)", lines[0]);
			// An Info line carries the caller's full method name with no separator before the
			// message.
			Assert.Contains("INFO  " + typeof(SupportTests).FullName + ".TraceLog_InitFromLevelAndFile_WritesLinesOfThatLevelshown 2", lines[1]);
			Assert.Contains("ERROR ", lines[2]);
			Assert.EndsWith("failed 3", lines[2]);
			// The count is 1 after a single Error call, so Init starts the error count again.
			Assert.Equal(1, FenveviaTracer.Errors);
		}

		[Theory]
		[InlineData("error", "INIT|ERROR")]
		[InlineData("TRACE", "INIT|TRACE|INFO|ERROR")]
		[InlineData("off", "")]
		public void TraceLog_LevelDecidesWhatIsWritten(string _sLevel, string _sExpected)
		{
			string sFolder = TestEnv.NewFolder("trace");
			// The first Init puts the tracer on another file, so every line in sFile comes from
			// the Init under test.
			FenveviaTracer.Init("{trace}" + sFolder + "/before.log");
			string sFile = sFolder + "/trace.log";
			FenveviaTracer.Init("{" + _sLevel + "}" + sFile);
			FenveviaTracer.Trace("t");
			FenveviaTracer.Info("i");
			FenveviaTracer.Error("e");
			// The fourth space-separated field of each line is its level tag. With "off" no line
			// is written, Lines returns an empty array, and the join gives "".
			Assert.Equal(_sExpected, string.Join("|", Lines(sFile).Select(s => s.Split(' ')[3])));
		}

		[Theory]
		[InlineData("", 4L * 1024 * 1024 + 1, true)]	// default: 4 MB
		[InlineData("1", 2L * 1024 * 1024, false)]		// never below 4 MB
		[InlineData("8", 5L * 1024 * 1024, false)]		// the setting
		[InlineData("80", 51L * 1024 * 1024, true)]		// never above 50 MB
		public void TraceLog_StartsANewFilePastMaxTraceFileSize(string _sMaxMB, long _lSize, bool _bNewFile)
		{
			string sFolder = TestEnv.NewFolder("tracesize");
			string sFile = sFolder + "/trace.log";
			// SetLength gives the file its size without writing data, so a 51 MB case costs little
			// disk.
			using (var fs = new FileStream(sFile, FileMode.Create)) fs.SetLength(_lSize);	// sparse: nothing written

			using (TestEnv.Settings("Max TraceFile Size", _sMaxMB))
				FenveviaTracer.Init("{trace}" + sFile);

			// A file set aside keeps the old content under a dated name, "trace yyyy-MM-dd
			// HH.mm.ss.log".
			string[] aOld = Directory.GetFiles(sFolder, "trace *.log");
			Assert.Equal(_bNewFile ? 1 : 0, aOld.Length);
			if (_bNewFile)
			{
				Assert.Matches(@"/trace \d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d\.log$", aOld[0]);
				// The old content moves whole, and the new trace.log holds only the Init line.
				Assert.Equal(_lSize, new FileInfo(aOld[0]).Length);
				Assert.Single(Lines(sFile));
			}
			else
				Assert.True(new FileInfo(sFile).Length > _lSize);
			// Deletes the folder so the large files don't stay on disk.
			Directory.Delete(sFolder, true);
		}

		[Fact]
		public void TraceLog_NewFileDeletesTheOldestPastMaxTraceFiles()
		{
			string sFolder = TestEnv.NewFolder("tracefiles");
			for (int i = 1; i <= 10; i++) File.WriteAllText(sFolder + "/trace 2000-01-" + i.ToString("D2") + " 00.00.00.log", "old");
			File.WriteAllText(sFolder + "/trace.log", "current");

			// With true as the second argument, the tiny current file is still set aside. The 10
			// old files plus this one make 11, and the oldest, 2000-01-01, is deleted to leave 10.
			FenveviaTracer.Init("{trace}" + sFolder + "/trace.log", true);

			string[] aOld = Directory.GetFiles(sFolder, "trace *.log").Select(Path.GetFileName).OrderBy(s => s).ToArray();
			Assert.Equal(10, aOld.Length);
			Assert.Equal("trace 2000-01-02 00.00.00.log", aOld[0]);
			// The set-aside current file has today's date, so it sorts after every 2000 name.
			Assert.Equal("current", File.ReadAllText(sFolder + "/" + aOld[9]));
		}

		[Fact]
		public void TraceLog_RefreshAppSettingsTraceLevel_FollowsTheSetting()
		{
			string sFolder = TestEnv.NewFolder("tracerefresh");
			string sFile = sFolder + "/trace.log";
			FenveviaTracer.Init("{info}" + sFile);
			using (TestEnv.Settings("TraceFile", "{trace}" + sFile))
			{
				// Reads TraceFile from appSettings. The change from Info to Trace sets aside the
				// Info file and starts sFile with a new Init line.
				FenveviaTracer.RefreshAppSettingsTraceLevel(new FenveviaConfigSettings());
				Assert.Equal(FenveviaTracer.Level.Trace, FenveviaTracer.TraceLevel);
				Assert.Single(Directory.GetFiles(sFolder, "trace *.log"));		// the Info-level file set aside
				Assert.Contains("Init(Level=Trace)", Lines(sFile)[0]);

				TestEnv.SetSetting("TraceFile", "{off}" + sFile);
				FenveviaTracer.RefreshAppSettingsTraceLevel(new FenveviaConfigSettings());
				Assert.Equal(FenveviaTracer.Level.Off, FenveviaTracer.TraceLevel);
				FenveviaTracer.Error("not written");
				// At Off, even an Error reaches no file in the folder.
				Assert.DoesNotContain(Directory.GetFiles(sFolder), f => File.ReadAllText(f).Contains("not written"));
			}
		}

		[Fact]
		public void TraceLog_ErrorsAreCountedAndReachTheirCallbacks()
		{
			var errors = new List<string>();
			var exceptions = new List<string>();
			FenveviaTracer.Init("{error}" + TestEnv.NewFolder("tracecb") + "/trace.log");
			FenveviaTracer.SetErrorCallbackDelegate(s => errors.Add(s));
			FenveviaTracer.SetExceptionCallbackDelegate(s => exceptions.Add(s));

			FenveviaTracer.Error("disk {0} full", "D");
			// An exception given to Error goes to the exception callback as its message, not to
			// the error callback.
			FenveviaTracer.Error(new InvalidOperationException("boom"));
			// Info with an exception reaches neither callback and isn't counted, so Errors stays
			// at 2.
			FenveviaTracer.Info(new InvalidOperationException("noted"));

			Assert.Equal(new[] { "disk D full" }, errors);
			Assert.Equal(new[] { "boom" }, exceptions);
			Assert.Equal(2, FenveviaTracer.Errors);
			Assert.DoesNotContain(Lines(FenveviaTracer.FileName), s => s.Contains("XINFO "));	// info is below the error level
		}

		// ---------------- progress log

		[Theory]
		[InlineData("text", "step 1\r\nERROR: bad 2\r\n")]
		[InlineData("HTML", "<html><font color='darkgreen'>step 1</font><br /><p><font color='red'>bad 2</font></p></html>")]
		[InlineData("xml", "<?xml version='1.0' encoding='utf-8'?>\r\n<progress><trace>step 1</trace>\r\n<error>bad 2</error>\r\n</progress>")]
		public void ProgressLog_CollectsEventsAndCountsErrorsInEachForm(string _sFormat, string _sExpected)
		{
			// The format name is matched in any case. With false as the second argument no time
			// stamp is added, so the expected texts are exact.
			var progress = new FenveviaProgress(_sFormat, false);
			progress.Add("step {0}", 1);
			progress.AddError("bad {0}", 2);
			Assert.Equal(_sExpected, progress.GetText());
			// Events counts both calls; Errors counts only AddError.
			Assert.Equal(2, progress.Events);
			Assert.Equal(1, progress.Errors);
		}

		[Fact]
		public void ProgressLog_TimeStampsAndKeepsEveryEventFromManyThreads()
		{
			var progress = new FenveviaProgress();
			// Every fifth index (0, 5 … 495) is an error, which makes 100 errors out of 500. Lost
			// updates from the threads would show as smaller counts.
			Parallel.For(0, 500, i => { if (i % 5 == 0) progress.AddError("e{0}", i); else progress.Add("a{0}", i); });
			Assert.Equal(500, progress.Events);
			Assert.Equal(100, progress.Errors);
			// The default constructor stamps each event with hh:mm:ss and two spaces. Loading the
			// text as XML proves it is well formed.
			var xml = new FenveviaProgress("xml");
			xml.Add("one");
			var doc = new XmlDocument();
			doc.LoadXml(xml.GetText());
			Assert.Matches(@"^\d\d:\d\d:\d\d  one$", doc.SelectSingleNode("/progress/trace").InnerText);
		}

		// ---------------- insert feeders

		[Fact]
		public void InsertFeeders_AllottedAndFreed()
		{
			var map = new FenveviaInsertRefsMap();
			// Each new insert takes the lowest free feeder, starting at 1.
			Assert.Equal(1, map.AddInsertRef("INS-A", 2));
			Assert.Equal(2, map.AddInsertRef("INS-B", 1));
			Assert.Equal(1, map.AddInsertRef("INS-A", 2));		// same insert, same feeder, counted twice
			int iSheets;
			Assert.Equal(2, map.GetFeeder("INS-B", out iSheets));
			Assert.Equal(1, iSheets);
			// The total adds the sheets of every add, repeats included: 2 + 1 + 2 = 5.
			Assert.Equal(5, map.GetTotalSheets());
			Assert.Equal(3, map.AddInsertRef("INS-C", 1));
			map.RemoveInsertRef("INS-B");
			// Removing INS-B freed feeder 2, so it is handed out again before feeder 4.
			Assert.Equal(2, map.AddInsertRef("INS-D", 1));		// the lowest feeder no insert holds

			map.RemoveInsertRef("INS-A");
			// INS-A was added twice, so one removal only lowers its count and it keeps feeder 1.
			Assert.Equal(1, map.GetFeeder("INS-A"));			// one still uses it
			map.RemoveInsertRef("INS-A");
			map.RemoveInsertRef("INS-C");
			map.RemoveInsertRef("INS-D");
			// An unknown or fully removed insert gives -1.
			Assert.Equal(-1, map.GetFeeder("INS-A"));
			Assert.True(map.IsEmpty);
		}

		[Theory]
		[InlineData("2", 2)]
		[InlineData("", 6)]		// absent: the default
		public void InsertFeeders_MaxInsertFeedersHonoured(string _sSetting, int _iFeeders)
		{
			FenveviaInsertRefsMap map;
			// The limit is read when the map is built, so the map keeps it after the setting is
			// restored.
			using (TestEnv.Settings("MaxInsertFeeders", _sSetting))
				map = new FenveviaInsertRefsMap();
			for (int i = 1; i <= _iFeeders; i++) Assert.Equal(i, map.AddInsertRef("INS" + i, 1));
			Assert.True(map.IsFull);
			// A new insert on a full map gets -1 rather than a feeder.
			Assert.Equal(-1, map.AddInsertRef("ONE-MORE", 1));
			map.AddInsertRef("GIVEN", 9, 1);
			// The three-argument add doesn't record the insert on a full map either.
			Assert.Equal(-1, map.GetFeeder("GIVEN"));
			Assert.Equal(1, map.AddInsertRef("INS1", 1));		// an insert already held is still taken
			// Only the N single-sheet inserts and the repeat of INS1 are counted, so the setting
			// "2" gives 3. The 9 sheets of GIVEN are left out.
			Assert.Equal(_iFeeders + 1, map.GetTotalSheets());
		}

		// ---------------- plug-in DLL

		[Fact]
		public void PlugInDll_StaticFactoryCalledFromAnAssemblyLoadedByPath()
		{
			// Clears the assembly that LoadDLL keeps from any earlier test.
			DllCache.Forget();
			try
			{
				Type type = null;
				// Loads the assembly from its file path, finds the named type, calls its static
				// factory and hands the type back through the ref argument.
				object o = LoadExternalDLL.LoadDLL(typeof(PlugIn).Assembly.Location, typeof(PlugIn).FullName, "Create", ref type);
				Assert.Equal(typeof(PlugIn).FullName, type.FullName);
				Assert.Equal(type, o.GetType());
				Assert.Equal("plug-in instance", o.ToString());
				// a second plug-in DLL in the same process
				o = LoadExternalDLL.LoadDLL(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CityPostAPI.dll"), "CityPostAPI.CityPostAPIWrapper", "ReturnCityPostAPIWrapper", ref type);
				Assert.Equal("CityPostAPI.CityPostAPIWrapper", o.GetType().FullName);
			}
			finally { DllCache.Forget(); }
		}

		[Fact]
		public void PlugInDll_UnknownTypeGivesNullAndTracesTheError()
		{
			DllCache.Forget();
			try
			{
				FenveviaTracer.Init("{error}" + TestEnv.NewFolder("traceh3") + "/trace.log");
				Type type = null;
				// A type name that isn't in the assembly gives null instead of an exception. The
				// failure is traced as one error on an EXCEP line that names LoadDLL.
				Assert.Null(LoadExternalDLL.LoadDLL(typeof(PlugIn).Assembly.Location, "No.Such.Type", "Create", ref type));
				Assert.Equal(1, FenveviaTracer.Errors);
				Assert.Contains(Lines(FenveviaTracer.FileName), s => s.Contains("EXCEP ") && s.Contains("LoadDLL"));
			}
			finally { DllCache.Forget(); }
		}

		// ---------------- MyExtensions

		[Fact]
		public void IsTrue_AcceptsTheTrueWordsInAnyCase()
		{
			foreach (string s in new[] { "true", "YES", "y", "1", "On" }) Assert.True(s.IsTrue(), s);
			// Null and empty give false, and "yes " fails because surrounding spaces aren't
			// trimmed.
			foreach (string s in new[] { "false", "no", "0", "", null, "yes " }) Assert.False(s.IsTrue(), s ?? "null");
		}

		[Fact]
		public void LeftAndRight_CutByLengthCharacterOrText()
		{
			Assert.Equal("Ral", "Raldator".Left(3));
			// A length past the end gives the whole string.
			Assert.Equal("Raldator", "Raldator".Left(30));
			// With true the cut is at the last '/', otherwise at the first. A missing character
			// gives the whole string.
			Assert.Equal("a/b", "a/b/c".Left('/', true));
			Assert.Equal("a", "a/b/c".Left('/'));
			Assert.Equal("abc", "abc".Left('/'));
			// The text search ignores case and keeps everything before the match, the trailing
			// space included.
			Assert.Equal("Fenvevia ", "Fenvevia Address".Left("ADDRESS"));
			Assert.Equal("tor", "Raldator".Right(3));
			Assert.Equal("Raldator", "Raldator".Right(30));
			// Right gives what follows the cut character: the last '/' by default, the first with
			// true.
			Assert.Equal("c", "a/b/c".Right('/'));
			Assert.Equal("b/c", "a/b/c".Right('/', true));
			Assert.Equal("abc", "abc".Right('/'));
		}

		[Fact]
		public void WildcardMatch_StarAndQuestionMarkOnly()
		{
			Assert.True("Letter_0042.pdf".WildcardMatch("letter_*.PDF"));
			// Matching ignores case unless false is passed.
			Assert.False("Letter_0042.pdf".WildcardMatch("letter_*.PDF", false));
			Assert.True("A1B".WildcardMatch("A?B"));
			Assert.False("A12B".WildcardMatch("A?B"));
			// Characters other than '*' and '?' match only themselves, as the parentheses and '+'
			// on the next line show too.
			Assert.False("fileXpdf".WildcardMatch("file.pdf"));		// '.' is not a wildcard
			Assert.True("(1+1)".WildcardMatch("(1+?)"));
			// A newline in the text matches a space in the pattern.
			Assert.True("line one\nline two".WildcardMatch("line one line*"));
			// WildcardHas looks for the pattern anywhere in the text. "Mrs" fails because the text
			// has a space after "Mr".
			Assert.True("Dear Mr Smith".WildcardHas("mr s?ith"));
			Assert.False("Dear Mr Smith".WildcardHas("Mrs"));
		}

		[Fact]
		public void SimpleSerialise_RoundTrip()
		{
			var dict = new Dictionary<string, string> { { "EmailTo", "a@b.example;c@d.example" }, { "Subject", "Letter [1] = sent" } };
			string s = dict.SimpleSerialise();
			// Each entry becomes [[key[=]value]] in insertion order. The brackets and '=' inside
			// the subject still read back.
			Assert.Equal("[[EmailTo[=]a@b.example;c@d.example]][[Subject[=]Letter [1] = sent]]", s);

			var back = new Dictionary<string, string> { { "Stale", "x" } };
			// Reading replaces the dictionary's entries, so "Stale" is gone afterwards.
			back.SimpleDeserialise(s);
			Assert.Equal(dict.OrderBy(kv => kv.Key), back.OrderBy(kv => kv.Key));
			back.SimpleDeserialise("");						// nothing to read: left as it is
			Assert.Equal(2, back.Count);
		}

		[Fact]
		public void FlagHelpers_SetClearAndTest()
		{
			// The asserts pin CheckDPS to the 0x40 bit and BlockInvalidAddress to 0x02, since
			// clearing CheckDPS leaves 0x02.
			int flags = 0.SetFlag(DbaseUtils.OrganisationFlags.CheckDPS).SetFlag(DbaseUtils.OrganisationFlags.BlockInvalidAddress);
			Assert.Equal(0x42, flags);
			Assert.True(flags.HasFlag(DbaseUtils.OrganisationFlags.CheckDPS));
			Assert.False(flags.HasFlag(DbaseUtils.OrganisationFlags.CheckInvalidAddress));
			flags = flags.ClearFlag(DbaseUtils.OrganisationFlags.CheckDPS);
			Assert.Equal(0x02, flags);
			// Clearing a flag that is already clear changes nothing.
			Assert.Equal(flags, flags.ClearFlag(DbaseUtils.OrganisationFlags.CheckDPS));
			Assert.True(3.IsOdd());
			Assert.True((-4).IsEven());
		}

		[Fact]
		public void SessionSafeValues_ReadWithDefaults()
		{
			HttpSessionState session = TestEnv.NewSession("UserName", "jsmith", "UserID", 42, "OrgID", "17");

			Assert.Equal("jsmith", session.SafeString("UserName"));
			// A non-string value is given as its text, so the integer 42 reads as "42".
			Assert.Equal("42", session.SafeString("UserID"));
			Assert.Equal("", session.SafeString("Missing"));
			Assert.Equal("none", session.SafeString("Missing", "none"));
			Assert.Equal(42, session.SafeInt("UserID"));
			// SafeInt parses a stored string. The default is used only for a missing key.
			Assert.Equal(17, session.SafeInt("OrgID", 5));
			Assert.Equal(5, session.SafeInt("Missing", 5));
		}
	}
}
