/*
 * Tests for the services: signing in against the database with lockout, looking users up in a
 * directory, sending mail and SMS, the event and exception monitors, stored-procedure reports and
 * tray-label files. Each test sets up its own data through TestEnv.Sql and its settings through
 * TestEnv.Settings scopes, which restore the old values on dispose. Mail is caught by a local
 * SmtpSink and read back as SmtpSinkMessage objects, in the order sent. The directory test runs
 * its own directory server on a free loopback port through the nested Slapd class, loaded from
 * LDIF before it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Xunit;

namespace Raldator.LibUtils.Tests
{
	/// <summary>Users, directory, e-mail, monitors, reports and tray labels.</summary>
	public class ServiceTests
	{
		// ------------------------------------------------------------------ users and sign-in
		[Fact]
		public void AuthenticateUserAndCreateSession_FillsTheSession_AndLocksOutAfterFiveBadPasswords()
		{
			// LAST_INSERT_ID ties the new user to the organisation inserted just before it.
			TestEnv.Sql("INSERT INTO Organisations (OrganisationName) VALUES ('Acme H1');" +
				"INSERT INTO Users (UserName, Password, FirstName, LastName, UserStatusID, OrganisationID, Email, Telephone, JobTitle, StartDate)" +
				" VALUES ('h1user', 'Right1', 'Hana', 'One', 3, LAST_INSERT_ID(), 'hana@acme.test', '01234 111222', 'Clerk', NOW());");
			try
			{
				// The session is made before sign-in so the method has a current session to fill.
				HttpSessionState session = TestEnv.NewSession();
				Assert.True(new FenveviaWebUserInfo("h1user", "Right1").AuthenticateUserAndCreateSession());
				Assert.True((int)session["UserID"] > 0);
				Assert.Equal("Acme H1", session["OrganisationName"]);
				Assert.Equal(3, session["UserStatusID"]);
				Assert.Equal("h1user", session["UserName"]);
				Assert.Equal("Hana", session["FirstName"]);
				Assert.Equal("hana@acme.test", session["UserEmail"]);
				Assert.Equal("01234 111222", session["UserTelephone"]);

				// five wrong passwords are refused; then even the right one is, for 30 minutes
				for (int i = 0; i < 5; i++)
					Assert.False(new FenveviaWebUserInfo("h1user", "wrong").AuthenticateUserAndCreateSession());
				// A fresh session shows that the refused sign-in writes nothing into it.
				session = TestEnv.NewSession();
				Assert.False(new FenveviaWebUserInfo("h1user", "Right1").AuthenticateUserAndCreateSession());
				Assert.Null(session["UserID"]);
				// A last failure 29 minutes ago is still inside the 30-minute lockout.
				TestEnv.Sql("UPDATE Users SET LastFailedLogon = NOW() - INTERVAL 29 MINUTE WHERE UserName = 'h1user';");
				Assert.False(new FenveviaWebUserInfo("h1user", "Right1").AuthenticateUserAndCreateSession());
				// At 31 minutes the lockout has run out, and the right password is taken again.
				TestEnv.Sql("UPDATE Users SET LastFailedLogon = NOW() - INTERVAL 31 MINUTE WHERE UserName = 'h1user';");
				session = TestEnv.NewSession();
				Assert.True(new FenveviaWebUserInfo("h1user", "Right1").AuthenticateUserAndCreateSession());
				Assert.Equal("h1user", session["UserName"]);

				Assert.False(new FenveviaWebUserInfo("nobody-h1", "Right1").AuthenticateUserAndCreateSession());   // unknown user
			}
			finally
			{
				// Clearing the current context keeps this test's session away from later tests.
				HttpContext.Current = null;
			}
		}

		// ------------------------------------------------------------------ directory
		[Fact]
		public void LookupUser_FillsTheDirectoryUser_AllowsByGroupSetting_AndRefusesAnUnknownOne()
		{
			WindowsIdentity me = WindowsIdentity.GetCurrent();
			// The directory uid is the account name after the last backslash of the Windows name;
			// a name without a backslash is taken whole.
			string sMe = me.Name.Substring(me.Name.LastIndexOf('\\') + 1);
			using (var ldap = new Slapd("dn: uid=" + sMe + ",ou=people," + Slapd.Root + "\nobjectClass: inetOrgPerson\nuid: " + sMe +
				"\ncn: Alice Smith\ngivenName: Alice\nsn: Smith\nmail: alice@raldator.test\ntelephoneNumber: 01234 567890\nmobile: 07700 900123\ndescription: Clerk\nseeAlso: cn=Post Room Admins,ou=groups," + Slapd.Root + "\nuserPassword: pw1\n"))
			using (TestEnv.Settings("DirectoryServer", "127.0.0.1:" + ldap.Port, "DirectoryRoot", Slapd.Root, "DirectoryAccessUser", Slapd.Admin,
				"DirectoryAccessPassword", Slapd.AdminPassword, "DirectoryUserObjectSearch", "objectClass=inetOrgPerson",
				"DirectoryUserNameAttribute", "uid", "DirectoryAllowedUsersGroup", "*",
				"DirectoryGroupMembershipAttribute", "seeAlso", "DirectoryAdministratorsGroup", "Post Room Admins"))
			{
				var wui = new FenveviaWebUserInfo("", "");
				Assert.True(LDAP.LookupUser(wui, me));
				Assert.Equal(sMe, wui.UserName);
				Assert.Equal(new[] { "Alice", "Smith", "alice@raldator.test", "01234 567890", "07700 900123", "Clerk" },
					new[] { wui.FirstName, wui.LastName, wui.Email, wui.Telephone, wui.Mobile, wui.JobTitle });
				// The seeAlso DN names a group whose cn matches the administrators group setting,
				// so the user is made an administrator.
				Assert.Equal(DbaseUtils.UserStatus.Administrator, wui.StatusID);	// its group from the membership attribute's DN
				Assert.Equal(1, wui.OrganisationID);
				// The password field gets a value starting with "ldap" rather than the directory
				// password.
				Assert.StartsWith("ldap", wui.Password);

				// a supplied user name (here its DN, found by entryDN) and password, no Windows identity: his own groups
				var named = new FenveviaWebUserInfo("uid=" + sMe + ",ou=people," + Slapd.Root, "pw1");
				// Searching by entryDN lets the full DN work as the user name when no Windows
				// identity is given.
				using (TestEnv.Settings("DirectoryUserNameAttribute", "entryDN"))
					Assert.True(LDAP.LookupUser(named, null));
				Assert.Equal(new object[] { "Alice", DbaseUtils.UserStatus.Administrator }, new object[] { named.FirstName, named.StatusID });

				// not in the directory: refused
				var ex = Assert.ThrowsAny<Exception>(() => LDAP.LookupUser(new FenveviaWebUserInfo("", ""), new WindowsIdentity("nobody")));
				Assert.Contains("not found", ex.Message);

				// in the directory but in none of the allowed groups: not allowed
				TestEnv.SetSetting("DirectoryAllowedUsersGroup", "Raldator Users");
				Assert.False(LDAP.LookupUser(new FenveviaWebUserInfo("", ""), me));
				// The allowed groups are a semicolon-separated list, and one match is enough.
				TestEnv.SetSetting("DirectoryAllowedUsersGroup", "Raldator Users;Post Room Admins");
				Assert.True(LDAP.LookupUser(new FenveviaWebUserInfo("", ""), me));

				// a wrong access password: the directory refuses the search
				TestEnv.SetSetting("DirectoryAccessPassword", "wrong");
				// A bad access password makes the directory bind fail, which surfaces as an
				// exception.
				Assert.ThrowsAny<Exception>(() => LDAP.LookupUser(new FenveviaWebUserInfo("", ""), me));
			}
		}

		/// <summary>Debian's slapd on 127.0.0.1 (a free port) over a fresh directory loaded from LDIF; stopped on Dispose.</summary>
		sealed class Slapd : IDisposable
		{
			/// <summary>
			/// The directory root, the admin DN and its password are written into the server config
			/// and are also used as settings by the test.
			/// </summary>
			public const string Root = "dc=raldator,dc=test", Admin = "cn=admin," + Root, AdminPassword = "secret";
			public readonly int Port;
			readonly Process m_Process;

			public Slapd(string _sUsersLdif)
			{
				// Each instance gets its own folder with config, LDIF and database directory, so
				// runs do not share directory data.
				string dir = TestEnv.NewFolder("slapd"), conf = Path.Combine(dir, "slapd.conf"), ldif = Path.Combine(dir, "dir.ldif");
				Directory.CreateDirectory(Path.Combine(dir, "db"));
				// The three schema files cover the inetOrgPerson entries, and mdb is the database
				// backend the module line loads.
				File.WriteAllText(conf, string.Join("\n", "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema",
					"include /etc/ldap/schema/inetorgperson.schema", "modulepath /usr/lib/ldap", "moduleload back_mdb", "database mdb", "suffix \"" + Root + "\"", "rootdn \"" + Admin + "\"", "rootpw " + AdminPassword, "directory " + dir + "/db", ""));
				// The root entry and the people unit come first, so the users' entries under
				// ou=people have their parents.
				File.WriteAllText(ldif, "dn: " + Root + "\nobjectClass: dcObject\nobjectClass: organization\ndc: raldator\no: Raldator\n\n" +
					"dn: ou=people," + Root + "\nobjectClass: organizationalUnit\nou: people\n\n" + _sUsersLdif);
				// The directory is loaded offline before the server starts, and a non-zero exit
				// code stops the constructor.
				Process add = Run("/usr/sbin/slapadd", "-f " + conf + " -l " + ldif);
				add.WaitForExit();
				if (add.ExitCode != 0) throw new Exception("slapadd failed");
				// Binding to port 0 lets the system pick a free port. The listener is stopped at
				// once so the server can take that port.
				var l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();
				Port = ((IPEndPoint)l.LocalEndpoint).Port;
				l.Stop();
				m_Process = Run("/usr/sbin/slapd", "-d 0 -f " + conf + " -h ldap://127.0.0.1:" + Port + "/");
				// Connecting is retried every 50 ms until it succeeds. It fails if the process
				// exits or 10 seconds pass.
				for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
				{
					try { using (new TcpClient("127.0.0.1", Port)) return; }
					catch (SocketException) { if (m_Process.HasExited || sw.ElapsedMilliseconds > 10000) throw new Exception("slapd did not start"); }
				}
			}

			static Process Run(string _sFile, string _sArgs)
			{
				// Both output streams are redirected and read asynchronously, so a full pipe
				// cannot block the child process.
				var p = Process.Start(new ProcessStartInfo(_sFile, _sArgs) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				return p;
			}

			public void Dispose()
			{
				// The process is killed only if it is still running, and then gets up to 5 seconds
				// to exit.
				if (!m_Process.HasExited) m_Process.Kill();
				m_Process.WaitForExit(5000);
			}
		}

		// ------------------------------------------------------------------ e-mail and SMS
		[Fact]
		public void EmailSender_SendsStandardSmsAndNhsSecureMail()
		{
			// a column the reader needs is missing: the load ends (it used to retry for ever)
			TestEnv.Sql("ALTER TABLE EmailType RENAME COLUMN SMSFields TO SMSFieldsOld;");
			// The load must finish within 10 seconds when a column is missing. The finally block
			// renames the column back for the rest of the test.
			try { Assert.True(System.Threading.Tasks.Task.Run(() => FenveviaEmailInfo.LoadFromDbase()).Wait(10000)); }
			finally { TestEnv.Sql("ALTER TABLE EmailType RENAME COLUMN SMSFieldsOld TO SMSFields;"); }

			using (var sink = new SmtpSink().ServeEmailTypes())
			{
				TestEnv.Sql("UPDATE EmailType SET `From` = 'letters@raldator.test', `User` = '', Password = '', EmailFlags = 0;" +
					"UPDATE EmailType SET SMSFields = '[[sender[=]Raldator]][[domain[=]sms.example]]' WHERE TypeID = 1;");
				// With no user and password set, creating the secure sender throws.
				Assert.Contains("password are required", Assert.ThrowsAny<Exception>(() => EmailSender.Create(EmailSenderType.NhsSecure)).Message);
				TestEnv.Sql("UPDATE EmailType SET `User` = 'nhsuser', Password = 'nhspw', EmailFlags = 2 WHERE TypeID = 2;");
				// Clearing the cached sets makes the next Create read the updated rows.
				FenveviaEmailInfo.EmailSets = null;

				string dir = TestEnv.NewFolder("mail"), csv = Path.Combine(dir, "report.csv"), txt = Path.Combine(dir, "notes.txt");
				File.WriteAllText(csv, "a,b\r\n1,2\r\n");
				File.WriteAllText(txt, "notes");
				// The recipient list is split on ';' and the spaces around it are trimmed, and the
				// attachments keep their file names.
				EmailSender.Create(EmailSenderType.Standard).Send("ann@example.org; bob@example.org", "Monthly report", "Figures attached.", new[] { csv, txt });
				// The trailing ';' gives no empty recipient. The subject argument is not used; the
				// sender setting becomes the subject instead.
				EmailSender.Create(0x10000).TrySend("07700900123;07700900456;", "not used", "Your letter\r\nwas posted");
				var prev = ServicePointManager.ServerCertificateValidationCallback;
				// The handler that accepts any certificate is restored in finally, so later tests
				// get the default check back.
				ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;   // the sink's own certificate
				try
				{
					EmailSender nhs = EmailSender.Create(EmailSenderType.NhsSecure);
					nhs.Send("gp@nhs.net", "pm@example.org", "Results", "Secure body", null);
					nhs.Send("clinic@example.org", "", "Results", "Other body", null);
				}
				finally { ServicePointManager.ServerCertificateValidationCallback = prev; }

				// Messages are read in the order they were sent: standard, SMS, secure and then
				// the second secure message.
				List<SmtpSinkMessage> mails = sink.WaitForMessages(4);
				Assert.Equal(4, mails.Count);
				SmtpSinkMessage std = mails[0], sms = mails[1], secure = mails[2], other = mails[3];
				Assert.Equal("letters@raldator.test", std.From);
				Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, std.Recipients);
				Assert.Equal("Monthly report", std.Subject);
				Assert.Equal("Figures attached.", std.Body);
				Assert.Equal(new[] { "report.csv", "notes.txt" }, std.AttachmentNames);

				// Each number gets the domain from the SMS fields.
				Assert.Equal(new[] { "07700900123@sms.example", "07700900456@sms.example" }, sms.Recipients);
				Assert.Equal("07700900123@sms.example, 07700900456@sms.example", sms.To);
				Assert.Equal("Raldator", sms.Subject);
				// The CR and the LF each become a space, which gives two spaces between the words.
				Assert.Equal("Your letter  was posted", sms.Body);

				Assert.True(secure.Secure);
				Assert.Equal("nhsuser", secure.User);
				Assert.Equal("gp@nhs.net", secure.To);
				// The second argument of Send becomes the Cc address.
				Assert.Equal("pm@example.org", secure.Cc);
				Assert.Equal("[SECURE] Results", secure.Subject);
				Assert.Equal("Secure body", secure.Body);
				Assert.Empty(secure.AttachmentNames);
				Assert.Equal("Results", other.Subject);   // the prefix only for nhs.net recipients
			}
		}

		// ------------------------------------------------------------------ monitors
		[Fact]
		public void EventMonitor_EmailsTheEventsAfterItsInterval_AndNothingWhenThereAreNone()
		{
			using (var sink = new SmtpSink().ServeEmailTypes())
			{
				var monitor = new FenveviaEventMonitor(1, "ops@raldator.test", "Print events");
				// The arguments are formatted into the message, so "{0}" with 7 gives "Batch 7
				// printed".
				monitor.AddEvent("Batch {0} printed", 7);
				monitor.AddError("Printer {0} jammed", "P1");
				monitor.StartProcessing();
				try
				{
					SmtpSinkMessage mail = sink.WaitForMessages(1).Single();
					Assert.Equal("ops@raldator.test", mail.To);
					Assert.Equal("Print events", mail.Subject);
					Assert.Contains("Batch 7 printed", mail.Body);
					Assert.Contains("Printer P1 jammed", mail.Body);
					// Over two more intervals with no new events, no second mail must be sent.
					Thread.Sleep(2500);
					Assert.Single(sink.Messages);
				}
				finally { monitor.StopProcessing(); }
			}
		}

		[Fact]
		public void ExceptionMonitor_ReadsItsLimit_AndEmailsOnceErrorsReachIt()
		{
			// The tracer is set up again below, and KeepTracer restores its earlier state when the
			// test ends.
			using (TestEnv.KeepTracer())
			using (var sink = new SmtpSink().ServeEmailTypes())
			using (TestEnv.Settings("ExceptionLimit", "3 in 2", "ExceptionReportEmailTo", "admin@raldator.test", "ExceptionReportEmailSubject", "Too many errors"))
			{
				FenveviaTracer.Init("error", Path.Combine(TestEnv.NewFolder("trace"), "trace.log"));
				var below = new FenveviaExceptionMonitor(new FenveviaConfigSettings());
				Assert.Equal(3, below.MaxErrors);
				// "3 in 2" gives a limit of 3 errors and an interval of 2 × 60 = 120 seconds.
				Assert.Equal(120, below.Interval);
				// The interval is cut to 1 second so the test does not wait two minutes.
				below.Interval = 1;
				FenveviaTracer.Error(new Exception("first failure"));
				FenveviaTracer.Error(new Exception("second failure"));
				below.StartProcessing();
				Thread.Sleep(1600);
				below.StopProcessing();
				// Two errors are below the limit of 3, so no mail is sent.
				Assert.Empty(sink.Messages);

				var monitor = new FenveviaExceptionMonitor(new FenveviaConfigSettings()) { Interval = 1 };
				for (int i = 1; i <= 3; i++) FenveviaTracer.Error(new Exception("failure " + i));
				monitor.StartProcessing();
				try
				{
					SmtpSinkMessage mail = sink.WaitForMessages(1).Single();
					Assert.Equal("admin@raldator.test", mail.To);
					Assert.Equal("Too many errors", mail.Subject);
					Assert.Contains("failure 3", mail.Body);
					// The mail holds the three new failures and not the errors logged for the
					// first monitor.
					Assert.DoesNotContain("second failure", mail.Body);

					// plain errors are no exceptions, also after an interval; stopped and started again, it reports again
					monitor.StopProcessing();
					// The wait of over one interval lets the monitor's thread see the stop before
					// it is started again.
					Thread.Sleep(1100);		// its thread sees the stop
					for (int i = 1; i <= 3; i++) FenveviaTracer.Error("plain error {0}", i);
					monitor.StartProcessing();
					Thread.Sleep(1600);
					// Errors traced as plain text do not count towards the limit, so there is
					// still only one mail.
					Assert.Single(sink.Messages);
					for (int i = 1; i <= 3; i++) FenveviaTracer.Error(new Exception("again " + i));
					// After a restart three new exceptions reach the limit again and bring a
					// second mail.
					Assert.Contains("again 3", sink.WaitForMessages(2)[1].Body);
				}
				finally { monitor.StopProcessing(); }
			}
		}

		// ------------------------------------------------------------------ reports
		[Fact]
		public void ReportInfo_SavedLoadedByNameAndID_ExecuteWritesOneCsvPerResultSet()
		{
			// The procedure returns three result sets. The first and third carry the organisation
			// name, and the second carries only dates and a note that needs CSV quoting.
			TestEnv.Sql("DROP PROCEDURE IF EXISTS TestReportThreeSets;\nDELIMITER //\n" +
				"CREATE PROCEDURE TestReportThreeSets(IN OrganisationID INT, IN StartDate DATETIME, IN EndDate DATETIME) BEGIN" +
				" SELECT o.OrganisationName, o.MaxUsers FROM Organisations o WHERE o.OrganisationID = OrganisationID;" +
				" SELECT DATE_FORMAT(StartDate, '%Y-%m-%d') AS PeriodStart, DATE_FORMAT(EndDate, '%Y-%m-%d') AS PeriodEnd, 'say \"hi\", all' AS Note;" +
				" SELECT o.OrganisationName, 'again' AS Part FROM Organisations o WHERE o.OrganisationID = OrganisationID; END //\nDELIMITER ;\n" +
				"REPLACE INTO ReportProcedures VALUES (701, 'NoSuchReport'), (702, 'TestReportThreeSets');" +
				"REPLACE INTO Organisations (OrganisationID, OrganisationName) VALUES (701, 'Acme J1');");
			const int procID = 702, orgID = 701;
			FenveviaDatabase db = FenveviaDatabase.Open();
			try
			{
				var report = new FenveviaReportInfo(0, "Monthly J1", "Letters per month", orgID, true, "boss@acme.test",
					FenveviaReportInfo.ReportFrequency.Monthly, procID, new DateTime(2024, 1, 1), new DateTime(2024, 2, 1));
				// A report made with ID 0 is inserted and gets a new ID back.
				int id = report.SaveToDbase(db);
				Assert.True(id > 0);

				// Loading by name and organisation must find the row just saved.
				var byName = new FenveviaReportInfo("Monthly J1", orgID);
				byName.LoadFromDbase(db);
				Assert.Equal(id, byName.ID);
				// Loading by ID with organisation 0 fills the organisation name and the procedure
				// name from their tables.
				var byID = new FenveviaReportInfo(id, 0);
				byID.LoadFromDbase(db);
				Assert.Equal(new object[] { "Monthly J1", "Letters per month", orgID, "Acme J1", "TestReportThreeSets", "boss@acme.test", FenveviaReportInfo.ReportFrequency.Monthly, new DateTime(2024, 2, 1) },
					new object[] { byID.Name, byID.Description, byID.OrganisationID, byID.OrganisationName, byID.SQLStoredProcedure, byID.EmailRecipient, byID.Frequency, byID.RunEndDate });

				string dir = TestEnv.NewFolder("report");
				string baseName = Path.Combine(dir, byID.MakeFilename(new DateTime(2024, 2, 1, 6, 30, 0)));
				string[] files = byID.Execute(db, baseName, byID.RunStartDate, byID.RunEndDate);
				// a later result set of the same organisation gets its own file, numbered
				Assert.Equal(new[] { baseName.Replace("~", "Acme J1"), baseName.Replace("~", "2"), baseName.Replace("~", "Acme J1_3") }, files);
				Assert.StartsWith("Monthly J1 for 2024-02-01_06-30_0_", Path.GetFileName(files[0]));
				Assert.Equal(new[] { "OrganisationName,MaxUsers", "Acme J1,5" }, File.ReadAllLines(files[0]));
				// The inner quotes are doubled and the field is quoted because it holds a comma.
				Assert.Equal(new[] { "PeriodStart,PeriodEnd,Note", "2024-01-01,2024-02-01,\"say \"\"hi\"\", all\"" }, File.ReadAllLines(files[1]));
				Assert.Equal(new[] { "OrganisationName,Part", "Acme J1,again" }, File.ReadAllLines(files[2]));
				// Only the numbered files are written, never the base name itself.
				Assert.False(File.Exists(baseName));

				// a report naming a procedure the database lacks
				var broken = new FenveviaReportInfo(0, "Broken J1", "", orgID, true, "", FenveviaReportInfo.ReportFrequency.Manual, procID - 1, DateTime.MinValue, DateTime.MinValue);
				broken.SaveToDbase(db);
				broken.LoadFromDbase(db);
				Assert.Equal("NoSuchReport", broken.SQLStoredProcedure);
				// The saved report names a procedure the database does not have, so Execute throws
				// a FenveviaReportException.
				Assert.Throws<FenveviaReportException>(() => broken.Execute(db, baseName, DateTime.Today, DateTime.Today));
				var unknown = new FenveviaReportInfo("Never saved", orgID);
				unknown.LoadFromDbase(db);
				// A name never saved leaves the ID at 0 rather than throwing.
				Assert.Equal(0, unknown.ID);
			}
			finally { FenveviaDatabase.Close(db); }
		}

		// ------------------------------------------------------------------ tray labels
		[Fact]
		public void WhistlTrayLabels_WriteTntAndBagRecordsForTwoBatches_AndSubmitThem()
		{
			TestEnv.Database();
			string data = TestEnv.NewFolder("data"), output = TestEnv.NewFolder("traylabels");
			using (TestEnv.Settings("DataFolder", data, "Whistl Client ID", "1234", "Whistl Mailing House ID", "5", "Whistl Server ID", "", "Tray label output", output))
			{
				FenveviaDatabase db = FenveviaDatabase.Open();
				try
				{
					var b1 = new FenveviaBatchInfo("K1-1", "123", "b1.pdf", 3, 3, 10);
					var b2 = new FenveviaBatchInfo("K1-2", "456", "b2.pdf", 2, 2, 10) { LargeLetter = true, MailmarkManifest = "MAN2" };
					b1.SaveToDbase(db);
					b2.SaveToDbase(db);
					string letter = ", '', '', CURDATE()), (";
					// Batch 1 gets letters in zones A, A and C, and batch 2 gets one with no zone
					// and one in zone D.
					TestEnv.Sql("INSERT INTO Letters (BatchID, Zone, Body, RecipientAddress, CreatedDate) VALUES (" +
						b1.ID + ", 'A'" + letter + b1.ID + ", 'A'" + letter + b1.ID + ", 'C'" + letter + b2.ID + ", ''" + letter + b2.ID + ", 'D', '', '', CURDATE());");

					var labels = FenveviaTrayLabels.Create(DbaseUtils.TrayLabelType.Whistl) as WhistlTrayLabels;
					Assert.NotNull(labels);
					labels.Open(null);
					labels.AppendRecord(b1, db);
					labels.AppendRecord(b2, db);
					labels.Close();

					DateTime now = DateTime.Now;
					const string alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456";
					// The prefix is the client ID, the mailing house ID and sequence "01",
					// followed by a day letter and a month letter from the 31-character alphabet.
					// Day 3 gives 'C' and month 2 gives 'B', but month 5 gives 'M'.
					string prefix = "1234501" + alpha[now.Day - 1] + (now.Month == 5 ? 'M' : alpha[now.Month - 1]);
					// Each bag ID is the prefix plus the batch ID padded to five digits; ID 42
					// gives "00042".
					string bag1 = prefix + b1.ID.ToString("00000"), bag2 = prefix + b2.ID.ToString("00000"), date = now.ToString("dd/MM/yyyy");
					Assert.Equal(Path.Combine(data + @"\Whistl\Outbound", prefix + ".tnt"), labels.TntFileName);
					string[] tnt = File.ReadAllLines(labels.TntFileName);
					Assert.Equal(3, tnt.Length);
					Assert.StartsWith("\"Client ID\",\"SSC\",", tnt[0]);
					// The zone counts for batch 1 are ZOA 2, ZOB 0, ZOC 1, ZOD 0 and ZOZ 0, which
					// account for its three letters.
					Assert.Equal("\"1234\",\"123\",\"  \",\"L\",\"Y\",\"E\",\"   120\",\"3\",\"D\",\"123\",\"1\",\"" + bag1 + "\",\"" + date +
						"\",\"DSA\",\"5\",\"\",\"\",\"ZOA\",\"2\",\"ZOB\",\"0\",\"ZOC\",\"1\",\"ZOD\",\"0\",\"ZOZ\",\"0\",\"1234567\",\"\"", tnt[1]);
					// Batch 2 is a large letter, hence "I" rather than "L". Its letter with no
					// zone is counted under ZOZ, and its manifest closes the line.
					Assert.Equal("\"1234\",\"456\",\"  \",\"I\",\"Y\",\"E\",\"    80\",\"2\",\"D\",\"456\",\"1\",\"" + bag2 + "\",\"" + date +
						"\",\"DSA\",\"5\",\"\",\"\",\"ZOA\",\"0\",\"ZOB\",\"0\",\"ZOC\",\"0\",\"ZOD\",\"1\",\"ZOZ\",\"1\",\"1234567\",\"MAN2\"", tnt[2]);
					Assert.Equal(new[] { bag1 + "\t123\t1234\tL\tN\tAS\tXerox Mail\tT", bag2 + "\t456\t1234\tI\tN\tAS\tXerox Mail\tT" },
						File.ReadAllLines(labels.LabelsFileName));

					labels.SubmitFile();
					// The bag file name is the prefix without its first character.
					string bagName = prefix.Substring(1) + ".bag", archive = Path.Combine(data, "Whistl", "Archive");
					Assert.Equal(File.ReadAllLines(labels.TntFileName), File.ReadAllLines(Path.Combine(archive, prefix + ".tnt")));
					Assert.Equal(bag1 + "\t123\t1234\tL\tN\tAS\tXerox Mail\tT", File.ReadLines(Path.Combine(output, bagName)).First());
					Assert.True(File.Exists(Path.Combine(archive, bagName)));
					// Submitting copies the files to the output and archive folders and deletes
					// the labels file.
					Assert.False(File.Exists(labels.LabelsFileName));

					// a second file the same day takes sequence 02 beside the first
					labels.Open(null);
					labels.AppendRecord(b2, db);
					labels.SubmitFile();
					// Prefix characters 5 and 6 hold the sequence, so the second file of the day
					// swaps "01" for "02" and keeps the rest of the name.
					string bagName2 = prefix.Substring(1, 4) + "02" + prefix.Substring(7) + ".bag";
					Assert.Equal(new[] { bagName, bagName2 }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(f => f).ToArray());
					Assert.StartsWith(bag2 + "\t456", File.ReadLines(Path.Combine(output, bagName2)).First());
					Assert.True(File.Exists(Path.Combine(archive, bagName2)));
				}
				finally { FenveviaDatabase.Close(db); }
			}
		}

		[Fact]
		public void TrayLabels_Create_PicksTheWriter_AndGivesNoneForMissingOrBadSettings()
		{
			using (TestEnv.Settings("Whistl Client ID", "1234", "Whistl Mailing House ID", "5"))
			{
				Assert.IsType<WhistlTrayLabels>(FenveviaTrayLabels.Create(DbaseUtils.TrayLabelType.Whistl));
				Assert.IsType<RoyalMailTrayLabels>(FenveviaTrayLabels.Create(DbaseUtils.TrayLabelType.RoyalMail));
				Assert.Null(FenveviaTrayLabels.Create(DbaseUtils.TrayLabelType.None));
				TestEnv.SetSetting("Whistl Client ID", "12345");
				// A five-character client ID gives no writer, and Create returns null rather than
				// throwing.
				Assert.Null(FenveviaTrayLabels.Create(DbaseUtils.TrayLabelType.Whistl));
				TestEnv.SetSetting("Whistl Client ID", "1234");
				TestEnv.SetSetting("Whistl Mailing House ID", "");
				// An empty mailing house ID also gives no writer, here for the other label type.
				Assert.Null(FenveviaTrayLabels.Create(DbaseUtils.TrayLabelType.RoyalMail));
			}
		}
	}
}
