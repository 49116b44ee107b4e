/*
 * Tests the letter intake path of the library against a test database and test folders. It covers
 * web letters built from a form post, from PDF bytes or from a template; variable substitution;
 * submitting and storing letters; CSV reading, writing and bulk mail-merge import; and prices from
 * the organisation's price table or the CityPost library. Rows seeds one price table, organisation
 * and user once per test process, and StoredLetter, Reload and Rule build on that seed.
 * CityPostSetting must be in force before CityPost resets the library's static state through
 * reflection and before any pricing or validation call that reaches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Xunit;

namespace Raldator.LibUtils.Tests
{
	/// <summary>Letter intake: web letters, submission, CSV mail-merge and pricing.</summary>
	public class IntakeTests
	{
		/// <summary>
		/// IDs of the rows Rows inserts, so letters, templates and rules made by these tests belong
		/// to the seeded organisation and user.
		/// </summary>
		internal const int OrgID = 611, UserID = 612;
		/// <summary>
		/// Static, so the seeding SQL runs at most once per process however many test instances
		/// xUnit creates.
		/// </summary>
		static bool s_bRows;

		public IntakeTests()
		{
			TestEnv.BritishCulture();
		}

		/// <summary>The organisation (price table 61) and its user.</summary>
		internal static void Rows()
		{
			// Runs on every call, before the flag check, so the database set-up happens even when
			// the rows already exist.
			TestEnv.Database();
			if (s_bRows) return;
			// Price table 61 holds base 50, first-class premium 20, sheet 5, mono page 3 and
			// colour page 10. MailingCostFromThePriceTable's expected totals are built from these
			// values, read as 0.50, 0.20, 0.05, 0.03 and 0.10.
			TestEnv.Sql("INSERT INTO SystemOptions (RecordID, RecordName, PostingDeadline, BasePrice, FirstClassPremium, LargeLetterPremium, EnvelopePremium, SheetPrice, MonoPrice, ColourPrice)" +
				" VALUES (61, 'Intake', '17:00:00', 50, 20, 40, 0, 5, 3, 10);" +
				$"INSERT INTO Organisations (OrganisationID, OrganisationName, OptionsID, MaxUsers) VALUES ({OrgID}, 'Intake Ltd', 61, -1);" +
				$"INSERT INTO Users (UserID, UserName, FirstName, LastName, Email, UserStatusID, OrganisationID) VALUES ({UserID}, 'ann', 'Ann', 'Smith', 'ann@intake.test', 3, {OrgID});");
			// Set only after the SQL has run, so an insert that throws leaves the flag false and
			// the next call tries again.
			s_bRows = true;
		}

		// Address lines drawn in envelope 1's window (20,45 mm; 90x40 mm) of an A4 page.
		internal static (int, float, float, string)[] AddressTexts(params string[] _asLines)
		{
			// Joins the lines with newlines into one text, so the whole address is drawn as a
			// single block at one position.
			return TestPdf.Lines(25.4f, 52, string.Join("\n", _asLines));
		}

		/// <summary>A PDF letter stored in the database, its address set, texts at 120, 130 ... mm from the top at x = 20 mm.</summary>
		internal static FenveviaWebLetterInfo StoredLetter(string _sFolder, string[] _asAddress, params string[] _asTextsAt120mm)
		{
			Rows();
			// The i-th extra text goes 10 mm below the one before it, so with three texts the
			// third sits at 120 + 20 = 140 mm.
			var texts = AddressTexts(_asAddress).Concat(_asTextsAt120mm.Select((s, i) => TestPdf.Mm(20, 120 + 10 * i, s)));
			// A six-character suffix from a new GUID keeps several letters written to one folder
			// from overwriting each other.
			string pdf = TestPdf.Write(Path.Combine(_sFolder, "letter" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pdf"), TestPdf.A4, 1, texts.ToArray());
			// Pages and RequiredSheets are set by hand to match the one-page PDF, and Address
			// repeats the drawn lines, so the stored row agrees with the file.
			var wli = new FenveviaWebLetterInfo(pdf, UserID, OrgID) { Pages = 1, RequiredSheets = 1 };
			wli.Address = new FenveviaAddressInfo(string.Join("\n", _asAddress));
			wli.Status = DbaseUtils.LetterStatus.Queued;
			FenveviaDatabase db = FenveviaDatabase.Open();
			// SaveToDbase's return value becomes the letter's ID, and the connection is closed in
			// finally even if the save throws.
			try { wli.ID = wli.SaveToDbase(DbaseUtils.UserStatus.Administrator, db); }
			finally { FenveviaDatabase.Close(db); }
			return wli;
		}

		/// <summary>
		/// Loads by ID on a fresh connection, so asserts check what the database holds rather than
		/// the object that was saved.
		/// </summary>
		internal static FenveviaLetterInfo Reload(long _ID)
		{
			var li = new FenveviaLetterInfo(_ID, OrgID);
			FenveviaDatabase db = FenveviaDatabase.Open();
			try { li.LoadFromDbase(db); }
			finally { FenveviaDatabase.Close(db); }
			return li;
		}

		/// <summary>An XML rule file with one fenveviaAttachment of _sType holding _sStages.</summary>
		internal static FenveviaAttachmentInfo Rule(string _sFolder, string _sType, string _sStages, string _sAttrs = "")
		{
			string f = Path.Combine(_sFolder, "rule" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xml");
			// _sAttrs goes straight after the type attribute, so any value passed must begin with
			// a space.
			File.WriteAllText(f, $"<fenveviaAttachments><fenveviaAttachment type=\"{_sType}\"{_sAttrs}>{_sStages}</fenveviaAttachment></fenveviaAttachments>");
			return new FenveviaAttachmentInfo(f, OrgID);
		}

		static readonly string s_sCityPostDll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CityPostAPI.dll");

		/// <summary>Points the setting CityPostDLLPath at the CityPost stand-in until disposed.</summary>
		static IDisposable CityPostSetting() { return TestEnv.Settings("CityPostDLLPath", s_sCityPostDll); }

		/// <summary>The CityPost stand-in as the library loads it (the file CityPostSetting names), reset and paid or not.</summary>
		static Type CityPost(bool _bPaid)
		{
			// Loaded from the same path CityPostSetting names; the test-only methods below act on
			// that assembly's static state.
			Type t = Assembly.LoadFile(s_sCityPostDll).GetType("CityPostAPI.CityPostAPIWrapper");
			// Reset comes before the paid flag, so charges recorded by earlier tests don't reach
			// GetChargesForTests.
			t.GetMethod("ResetForTests").Invoke(null, null);
			t.GetMethod("SetPaidForTests").Invoke(null, new object[] { _bPaid });
			return t;
		}

		[Fact]
		public void WebFormPostBuildsTheLetter()
		{
			TestEnv.Folders();
			int org = 613;
			string att = ProductSettings.GetAttachmentsFolder(org);
			Directory.CreateDirectory(att);
			TestPdf.Write(Path.Combine(att, "leaflet.pdf"), TestPdf.A4, 3);
			// Puts the organisation and user IDs into a session on HttpContext.Current; asserts
			// 111 and 112 show the constructor takes them from there rather than from the form.
			TestEnv.NewSession("OrganisationID", org, "UserID", 42);
			// Each inserts entry is "?" plus a digit plus a file name, and leaflet.pdf comes back
			// with IncludeOrder 1. The address uses %XX escapes, while the body mixes %XX with a
			// %uXXXX escape; both are expected decoded.
			var form = new SortedList<string, string>
			{
				{ "id", "0" }, { "post", "1101" }, { "inserts", "?1leaflet.pdf?2../../secret.pdf" },
				{ "paper", new FenveviaPaperInfo(FenveviaPaperSize.A5, FenveviaPaperOrientation.Landscape).IntValue.ToString() },
				{ "name", "Invoice 7" }, { "email", "bob@example.test" }, { "tp", "0" },
				{ "ad", Uri.EscapeDataString("Mr Bob Jones\n1 High Street\nTaunton\nTA1 1JJ") },
				{ "bdy", "%3Cp%3EDear%20Bob%2C%20%u00A3100%20due%3C/p%3E" }, { "env", "3" },
			};

			FenveviaWebLetterInfo wli;
			// HttpContext.Current is cleared in finally, so the session does not carry into later
			// tests on this thread.
			try { wli = new FenveviaWebLetterInfo(form, HttpContext.Current.Session); }
			finally { HttpContext.Current = null; }

			Assert.Equal(org, wli.OrganisationID);
			Assert.Equal(42, wli.SendingUserID);
			// Reads the address line by line up to NumLines; the four expected lines show the
			// escaped newlines were split.
			Assert.Equal(new[] { "Mr Bob Jones", "1 High Street", "Taunton", "TA1 1JJ" }, Enumerable.Range(0, wli.Address.NumLines).Select(i => wli.Address[i]));
			Assert.Equal("<p>Dear Bob, \u00A3100 due</p>", wli.Body);
			Assert.Equal(FenveviaPaperSize.A5, wli.Paper.Size);
			Assert.Equal(FenveviaPaperOrientation.Landscape, wli.Paper.Orientation);
			Assert.True(wli.Post && wli.FirstClass && !wli.Colour && wli.Simplex);
			Assert.Equal(3, wli.EnvelopeID);
			Assert.Equal("Invoice 7", wli.Name);
			Assert.Equal("bob@example.test", wli.RecipientEmailAddress);
			var a = Assert.Single(wli.Attachments); // the one outside the attachments folder is ignored
			Assert.Equal(Path.Combine(att, "leaflet.pdf"), a.PdfFileName);
			// Pages comes from the three-page leaflet written above, so the constructor reads the
			// PDF's page count.
			Assert.Equal(3, a.Pages);
			Assert.Equal(1, a.IncludeOrder);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void LetterFromPdfBytesOrTemplate(bool _bPdf)
		{
			string dir = TestEnv.NewFolder("a2");
			byte[] pdf = File.ReadAllBytes(TestPdf.Write(Path.Combine(dir, "up.pdf"), TestPdf.A5, 2, (1, 40f, 500f, "Hello")));
			// The template is A4 landscape. With PDF bytes the letter takes the PDF's A5 paper,
			// and without them it takes the template's paper.
			var tpi = new FenveviaTemplateInfo(0, "Card", OrgID, true, false, 1, new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Landscape),
				true, true, true, false, false, false, "<p>@NAME@</p>", 0, true, 1, false, false, false, false, false);
			int flags = (int)DbaseUtils.PostingFlags.FirstClass | (int)DbaseUtils.PostingFlags.Colour;

			// Passing null bytes selects the template path, giving an HTML letter with the
			// template's body.
			var wli = new FenveviaWebLetterInfo(_bPdf ? pdf : null, tpi, flags, 2, UserID, OrgID);

			Assert.True(wli.FirstClass && wli.Colour && !wli.Simplex);
			Assert.Equal(2, wli.Supplements);
			Assert.Equal(UserID, wli.SendingUserID);
			if (_bPdf)
			{
				Assert.Equal(DbaseUtils.LetterTypes.PDF, wli.Type);
				// The bytes are written to a new file whose content must match the upload exactly.
				Assert.Equal(pdf, File.ReadAllBytes(wli.PdfFileName));
				Assert.Equal(FenveviaPaperSize.A5, wli.Paper.Size);
			}
			else
			{
				Assert.Equal(DbaseUtils.LetterTypes.HTML, wli.Type);
				Assert.Equal("<p>@NAME@</p>", wli.Body);
				Assert.Equal(FenveviaPaperOrientation.Landscape, wli.Paper.Orientation);
			}
		}

		[Fact]
		public void SubstitutionVariablesFoundAndReplaced()
		{
			var wli = new FenveviaWebLetterInfo(0, OrgID, UserID) { Body = "<p>Dear @NAME@,</p><p>@DATE@ mail a@b.com</p><p>@user.firstname@ @USER.LASTNAME@ @USER.SIGNATURE@</p>" };
			// The last name carries an apostrophe and an ampersand, so the assert can show they
			// are HTML-encoded as &#39; and &amp;.
			var user = new FenveviaUserInfo(UserID, OrgID, true, "ann", "", DbaseUtils.UserStatus.User, "Ann", "O'Neil & Co", "", "", "", "", DateTime.Now, "ann.png");

			// Variables come back in the order they appear, each keeping the case it was written
			// in.
			Assert.Equal(new[] { "NAME", "DATE", "user.firstname", "USER.LASTNAME", "USER.SIGNATURE" }, wli.GetSubstitutionVariables());

			FenveviaCsvFileProcessor.SubstituteBuiltInVariables(wli, user);
			// @NAME@ is left alone because it is not built in. @user.firstname@ is replaced
			// despite its lower case, @DATE@ becomes a "d MMMM yyyy" date, and the signature
			// becomes an img tag under the organisation's signatures folder.
			Assert.Equal($"<p>Dear @NAME@,</p><p>{DateTime.Now:d MMMM yyyy} mail a@b.com</p><p>Ann O&#39;Neil &amp; Co <img src=\"organisations/{OrgID}/signatures/ann.png\" /></p>", wli.Body);
		}

		// the letter's own rule runs at submit
		[Fact]
		public void SubmitPostedLetterStoresItInTheLettersFolder()
		{
			Rows();
			string dir = TestEnv.NewFolder("a5");
			string pdf = TestPdf.Write(Path.Combine(dir, "post.pdf"), TestPdf.A4, 3,
				AddressTexts("Mrs Jane Doe", "2 Church Lane", "Taunton", "TA1 2AB").Append(TestPdf.Mm(20, 120, "Account: 99871")).ToArray());
			var wli = new FenveviaWebLetterInfo(pdf, UserID, OrgID) { SubmitCode = "S-1" };
			// The rule's onSubmit stage reads the text right of "Account:" into custom field 2;
			// the PDF draws "Account: 99871" at 120 mm for it to find.
			wli.Attachments.Add(Rule(dir, "customData", "<onSubmit><acct field=\"2\" scan=\"15,112,100,12\" rightOf=\"Account:\"/></onSubmit>"));
			var tpi = new FenveviaTemplateInfo(0, OrgID);
			FenveviaDatabase db = FenveviaDatabase.Open();
			try
			{
				Assert.True(wli.SubmitPostedLetter(OrgID, DbaseUtils.UserStatus.Administrator, 0, tpi, true, true, db));
				// Field 1 stays empty and field 2 holds the number, showing that the letter's own
				// rule ran during submission.
				Assert.Equal(new[] { "", "99871" }, db.GetCustomData(wli.ID).Take(2));
			}
			finally { FenveviaDatabase.Close(db); }

			Assert.True(wli.ID > 0);
			Assert.Equal(ProductSettings.GetLettersFolder(OrgID), Path.GetDirectoryName(wli.PdfFileName));
			Assert.True(File.Exists(wli.PdfFileName));
			// The source PDF is gone, so submission moved the file into the letters folder rather
			// than copying it.
			Assert.False(File.Exists(pdf));
			FenveviaLetterInfo back = Reload(wli.ID);
			Assert.Equal(wli.PdfFileName, back.PdfFileName);
			Assert.Equal("Mrs Jane Doe", back.Name);
			Assert.Equal("TA1 2AB", back.Address.PostCode);
			Assert.Equal(3, back.Pages);
			// RequiredSheets was never set on this letter, so submission worked out two sheets for
			// the three pages.
			Assert.Equal(2, back.RequiredSheets);
		}

		[Fact]
		public void CsvReadWithAndWithoutHeaderLine()
		{
			string dir = TestEnv.NewFolder("b1");
			string f = Path.Combine(dir, "h.csv");
			// The first record has a quoted comma, doubled quotes and a CRLF inside quotes. The
			// second record ends in empty fields.
			File.WriteAllText(f, "Name,Street,Town,PostCode,Note\r\n\"Smith, J\",1 High St,Taunton,TA1 1JJ,\"said \"\"hi\"\"\r\nthere\"\r\nBrown,2 Low St,Taunton,TA1 2AB,,\r\n");
			var r = new FenveviaCsvFileReader(f);
			r.Open(true);
			// Zero-based, so PostCode, the fourth header, is column 3.
			Assert.Equal(3, r.PostCodeColumn);
			string[] lines = r.ReadBatch();
			r.Close();
			Assert.Equal(2, lines.Length);
			Assert.Equal(new[] { "Smith, J", "1 High St", "Taunton", "TA1 1JJ", "said \"hi\"\r\nthere" }, r.SplitLineIntoFields(lines[0], 1));
			Assert.Equal("Brown,2 Low St,Taunton,TA1 2AB", lines[1]); // trailing commas dropped

			string g = Path.Combine(dir, "n.csv");
			File.WriteAllText(g, "Brown,2 Low St,Taunton,TA1 2AB\r\nGreen,3 Mid St,Taunton,TA1 1JJ\r\n");
			var n = new FenveviaCsvFileReader(g);
			using (new FileStream(g, FileMode.Open, FileAccess.Read, FileShare.Read))	// the file held open for reading elsewhere
				n.Open(false);
			Assert.False(n.HasHeaderRow);
			Assert.Equal(new[] { "Brown,2 Low St,Taunton,TA1 2AB", "Green,3 Mid St,Taunton,TA1 1JJ" }, n.ReadBatch());
			n.Close();

			// Splitting a two-field line with a third argument of 3 is expected to throw
			// FenveviaInvalidCSVLineException; Close runs in finally either way.
			Assert.Throws<FenveviaInvalidCSVLineException>(() => { var x = new FenveviaCsvFileReader(f); try { x.Open(true); x.SplitLineIntoFields("a,b", 1, 3); } finally { x.Close(); } });
		}

		/// <summary>
		/// Exposes the protected m_Encoding so the test can see which encoding the reader picked.
		/// </summary>
		class EncodingSeen : FenveviaCsvFileReader
		{
			public EncodingSeen(string _s) : base(_s) { }
			public Encoding Seen => m_Encoding;
		}

		[Theory]
		[InlineData("utf-8")]
		[InlineData("utf-16")]
		[InlineData("utf-16BE")]
		[InlineData("utf-32")]
		[InlineData("utf-32BE")]
		public void CsvByteOrderMarks(string _sEncoding)
		{
			Encoding enc = Encoding.GetEncoding(_sEncoding);
			string f = Path.Combine(TestEnv.NewFolder("bom"), "b.csv");
			// The file starts with the encoding's byte order mark and holds non-ASCII letters, so
			// only correct detection gives the expected text.
			File.WriteAllBytes(f, enc.GetPreamble().Concat(enc.GetBytes("Name,PostCode\r\nZo\u00EB \u0141uk,TA1 1JJ\r\n")).ToArray());
			var r = new EncodingSeen(f);
			r.Open(true);
			string[] lines = r.ReadBatch();
			r.Close();
			// Encodings are compared by WebName, so the byte order as well as the family must
			// match.
			Assert.Equal(enc.WebName, r.Seen.WebName);
			Assert.Equal(1, r.PostCodeColumn);
			Assert.Equal("Zo\u00EB \u0141uk,TA1 1JJ", Assert.Single(lines));
		}

		[Fact]
		public void CsvWrittenAndReadBack()
		{
			string f = Path.Combine(TestEnv.NewFolder("b3"), "out.csv");
			var w = new FenveviaCsvFileWriter(f);
			w.OpenWriter();
			w.WriteWholeLine(new[] { "Name", "Note", "PostCode" });
			w.WriteWholeLine(new[] { "Smith, J", "6\" nails", "TA1 1JJ" });
			// The writer has to quote the comma, the embedded quote and the newlines so each
			// record reads back as three fields.
			w.WriteWholeLine(new[] { "Jones", "Flat 2\n1 High St\nTaunton", "TA1 2AB" });	// a stored address: lines within one field
			w.Close();

			var r = new FenveviaCsvFileReader(f);
			r.Open(true);
			string[] lines = r.ReadBatch();
			r.Close();
			Assert.Equal(new[] { "Name", "Note", "PostCode" }, r.HeaderColumns);
			Assert.Equal(2, lines.Length);
			Assert.Equal(new[] { "Smith, J", "6\" nails", "TA1 1JJ" }, r.SplitLineIntoFields(lines[0], 1));
			// Newlines inside a field come back as CRLF, not as the "\n" written.
			Assert.Equal(new[] { "Jones", "Flat 2\r\n1 High St\r\nTaunton", "TA1 2AB" }, r.SplitLineIntoFields(lines[1], 1));
		}

		[Fact]
		public void BulkImportSubmitsEachRowAndCountsTheBadOne()
		{
			Rows();
			// The template row must exist because the prototype letter refers to TemplateID 614.
			TestEnv.Sql($"INSERT INTO Templates (TemplateID, Title, Body, OrganisationID) VALUES (614, 'Merge', '', {OrgID});");
			var proto = new FenveviaWebLetterInfo(0, OrgID, UserID) { TemplateID = 614, Body = "<p>Dear @Name@, from @USER.FIRSTNAME@</p>" };
			// This address marks the letter as a mail merge whose addresses come from the CSV
			// file.
			proto.Address = new FenveviaAddressInfo("[CSV FILE]");
			// The CSV name is derived from the letter and folder; GetNumAddresses at 299 finds the
			// same file from the folder alone.
			string csv = proto.GetCsvFileName(TestEnv.NewFolder("b2"));
			// Four data rows; the third, Cy, has no street, town or postcode.
			File.WriteAllText(csv, "Name,Street,Town,PostCode\r\nAl,1 High St,Taunton,TA1 1JJ\r\nBo,2 Low St,Taunton,TA1 2AB\r\nCy,,,\r\nDi,4 Mid St,Taunton,TA1 1JJ\r\n");
			var done = new ManualResetEventSlim();
			var proc = new FenveviaCsvFileProcessor(csv, 2, 10);
			proc.Open(true);

			// Cleared so the import's continuations are not queued to a test-runner context while
			// this thread blocks in Wait.
			SynchronizationContext.SetSynchronizationContext(null);
			proc.ProcessFileAsync(proto, OrgID, 0, p => done.Set());

			// Waits up to 60 seconds for the completion callback before failing.
			Assert.True(done.Wait(60000));
			Assert.True(proc.Finished && proc.ImportComplete);
			Assert.Equal(4, proc.LinesProcessed);
			Assert.Equal(3, proc.SuccessCt);
			Assert.True(proc.ErrorCt >= 1); // the address check counts every row it finds wanting (no SSC table here), the submission the bad one
			Assert.Contains("line 3: ", proc.ErrorMessage);
			Assert.Contains("Not enough address lines (Cy)", proc.ErrorMessage);
			proc.Close();

			// All four rows count as addresses, the incomplete one included.
			Assert.Equal(4, FenveviaCsvFileProcessor.GetNumAddresses(proto, Path.GetDirectoryName(csv)));
			var check = new FenveviaCsvFileProcessor(csv);
			check.Open(true);
			try { Assert.Contains("Not enough address lines (Cy)", check.GetAddressValidityReport(proto, 0)); }
			finally { check.Close(); }
		}

		[Fact]
		public void MailingCostFromThePriceTable()
		{
			Rows();
			var org = new FenveviaOrganisationInfo(OrgID);
			FenveviaDatabase db = FenveviaDatabase.Open();
			using (TestEnv.Settings("VAT Rate", "20"))
				try { org.LoadFromDbase(db, true); }
				finally { FenveviaDatabase.Close(db); }
			string[] addresses = { "A\nTA1 1JJ", "B\nTA1 2AB", "C\nTA1 1JJ" };
			// Mono duplex: 3 × 0.50 = 1.50; pages beyond two are 0 + 2 + 4 = 6 at 0.03 = 0.18;
			// sheets 1, 2, 3 give 0 + 1 + 2 = 3 extra at 0.05 = 0.15. That makes 1.83, and × 1.2 =
			// 2.196, shown as £2.20. Colour simplex first class: 3 × 0.70 = 2.10, plus 11 pages at
			// 0.10 = 1.10, plus 0 + 3 + 5 = 8 sheets at 0.05 = 0.40, giving 3.60 × 1.2 = £4.32.
			int[] pages = { 1, 4, 6 };

			// mono duplex: 0.50 each, + 0.03 a page after two, + 0.05 a sheet after the first
			Assert.Equal("£2.20", FenveviaOrganisationInfo.CalculateMailingCost(org.Pricing, false, false, false, addresses, pages, 0)); // 1.83 + VAT
			// colour simplex first class: 0.70 each, + 0.10 a page, + 0.05 a sheet after the first
			Assert.Equal("£4.32", FenveviaOrganisationInfo.CalculateMailingCost(org.Pricing, true, true, true, addresses, pages, 0)); // 3.60 + VAT
		}

		[Fact]
		public void MailingPriceFromCityPostForACsvFile()
		{
			string csv = Path.Combine(TestEnv.NewFolder("g1"), "m.csv");
			// Three headerless rows; the price call names the file by prefixing its path with
			// "[CSV FILE]".
			File.WriteAllText(csv, "Al,1 High St,TA1 1JJ\nBo,2 Low St,TA1 2AB\nCy,3 Mid St,TA1 1JJ\n");
			var org = new FenveviaOrganisationInfo(OrgID);
			using (CityPostSetting())
			{
				CityPost(false);
				// While unpaid, the price comes back as the word Unavailable rather than an
				// amount.
				Assert.Equal("Unavailable", org.GetMailingPrice(0, new[] { "[CSV FILE]" }, new[] { 2 }, 0, "[CSV FILE]" + csv));
				CityPost(true);
				Assert.Equal("£2.10", org.GetMailingPrice(0, new[] { "[CSV FILE]" }, new[] { 2 }, 0, "[CSV FILE]" + csv)); // 3 x 0.70
				Assert.Equal("£0.60", org.GetMailingPrice(0, new[] { "Al\n1 High St\nTA1 1JJ" }, new[] { 1 }, 0));
			}
		}

		[Fact]
		public void UnpaidRefusedAndPaidCharged()
		{
			string dir = TestEnv.NewFolder("g2");
			FenveviaWebLetterInfo wli = StoredLetter(dir, new[] { "Mr Tim Hill", "5 Park Road", "Taunton", "TA1 1JJ" });
			using (CityPostSetting())
			{
				Type cp = CityPost(false);
				FenveviaDatabase db = FenveviaDatabase.Open();
				try
				{
					// Validation throws while unpaid and passes after the flag is set on the same
					// type, without a reset between.
					var e = Assert.ThrowsAny<Exception>(() => FenveviaWebLetterInfo.PreSubmitValidation(wli, db, null, null));
					Assert.Contains("insufficient funds", e.Message);
					cp.GetMethod("SetPaidForTests").Invoke(null, new object[] { true });
					FenveviaWebLetterInfo.PreSubmitValidation(wli, db, null, null);
				}
				finally { FenveviaDatabase.Close(db); }

				// The charge is recorded only here, after validation, and carries the letter's
				// stored ID.
				FenveviaWebLetterInfo.PostSubmitAction(wli);

				Assert.Equal(new[] { $"printSuccess|1_B_1|{wli.ID}|1" }, (string[])cp.GetMethod("GetChargesForTests").Invoke(null, null));
				// A reload shows submission recorded CityPost as the address's SSC.
				Assert.Equal("CityPost", Reload(wli.ID).Address.SSC);
				Assert.Equal(wli.PdfFileName, Reload(wli.ID).PdfFileName);	// the letter saved, not its preview
			}
		}
	}
}
