using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Allies.PostCoderNet;
using iTextSharp.text.pdf;
using Microsoft.Win32;
using Xunit;
using DRect = System.Drawing.Rectangle;

namespace Raldator.LibUtils.Tests
{
	/// <summary>A letter's PDF from address to print-ready file.</summary>
	public class LetterPdfTests
	{
		/// <summary>
		/// Each of these IDs matches a row that Db() writes, so changing one means changing its SQL
		/// row too. USER has no row of its own.
		/// </summary>
		const int ORG = 501, ENV = 501, OUT = 501, BACK = 501, USER = 7;
		const string ADDRESS = "Mr A Smith\n12 Fore Street\nTotnes\nTQ9 5AB";
		static bool s_bRows;
		static PostCoderAPI s_PCAPI;

		// ---- set-up: database rows, PostCoder's address file, PDFs --------------------------------------------
		static FenveviaDatabase Db()
		{
			TestEnv.Database();
			// The rows are written once per process. REPLACE INTO overwrites rows with the same
			// key, so running the tests again against a database that already holds them does not
			// duplicate them.
			if (!s_bRows)
			{
				// TQ9 sector 5 maps to sort code TQZ, zone B, and TOTNES is that code's town.
				// PLYMOUTH is deliberately tied to a different code (PLYM), so a TQ9 address
				// naming Plymouth fails the town check. Envelope 501's box is 110 x 50 mm at (20,
				// 45), with every stamp position measured from the box's corner.
				TestEnv.Sql(@"REPLACE INTO Organisations (OrganisationID, OrganisationName, AddressFontName, AddressFontSize) VALUES (501, 'Letter PDF tests', 'Arial', 10);
REPLACE INTO Envelopes (EnvelopeID, OrganisationID, EnvelopeName, Box_X, Box_Y, Box_W, Box_H, Addr_X, Addr_Y, UID_X, UID_Y, SSC_X, SSC_Y, CBC_X, CBC_Y, MM_X, MM_Y)
	VALUES (501, 501, 'Window test', 20, 45, 110, 50, 6, 6, 50, 24, 60, 6, 6, 36, 90, 6);
REPLACE INTO SSCPostcodes (out_code, sector, SSC, Zone) VALUES ('TQ9', '5', 'TQZ', 'B');
REPLACE INTO SSCPostTowns (town, SSC) VALUES ('TOTNES', 'TQZ'), ('PLYMOUTH', 'PLYM');
REPLACE INTO Mailsort (MailsortID, MailsortName, BarcodeType, Class) VALUES (501, 'Mailmark test', 2, '1');
REPLACE INTO Outputs (OutputID, Name, OutputFlags, MailsortID, EnvelopeID) VALUES (501, 'Stamp test', 6144, 501, 501);
REPLACE INTO Backgrounds (BackgroundID, Name, OrganisationID) VALUES (501, 'Letterhead', 501);");
				s_bRows = true;
			}
			return FenveviaDatabase.Open();
		}

		/// <summary>pcutils.ctl and a small address file in the folder the registry's InstallDir names; an initialised PostCoderAPI.</summary>
		static PostCoderAPI PostCoder()
		{
			// PostCoderAPI is initialised only once and shared by every test in the process.
			if (s_PCAPI != null) return s_PCAPI;
			// This is set before the Registry call below, so the InstallDir value lands under the
			// test root rather than in the machine's registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TestEnv.Root, "registry"));
			string sDir = TestEnv.NewFolder("postcoder");
			File.WriteAllText(Path.Combine(sDir, "pcutils.ctl"), "AddressFile=paf.csv\n");
			// The address file has two delivery points in TQ9 5AB: number 12 is 1A and number 14
			// is 1B. The tests below depend on both.
			File.WriteAllText(Path.Combine(sDir, "paf.csv"), "Organisation,Premises,Street,Locality,PostTown,County,Postcode,DPS\n"
				+ ",12,FORE STREET,,TOTNES,DEVON,TQ9 5AB,1A\n,14,FORE STREET,,TOTNES,DEVON,TQ9 5AB,1B\n");
			// The install folder must be registered before the API is constructed and initialised.
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Allies Computing\PostCoder API", "InstallDir", sDir + "/");
			var api = new PostCoderAPI();
			api.Init(Path.Combine(sDir, "pcutils.ctl"));
			return s_PCAPI = api;
		}

		/// <summary>The test's own hand-over behind the licence check: a FastPostCoder holding an initialised PostCoderAPI.</summary>
		static FastPostCoder HandOver()
		{
			// This skips FastPostCoder's constructor, which throws while PostCoder is unlicensed
			// (see PostCoderIsNotLicensedSoListsNoAddresses). Only m_PCAPI is set; every other
			// field keeps its default.
			var fpc = (FastPostCoder)FormatterServices.GetUninitializedObject(typeof(FastPostCoder));
			typeof(FastPostCoder).GetField("m_PCAPI", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(fpc, PostCoder());
			return fpc;
		}

		/// <summary>An A4 PDF; each page a list of (x mm, y mm from the top to the first line's top, text with \n between lines).</summary>
		static string MakePdf(string _sFile, params (float x, float y, string s)[][] _aPages)
		{
			// y is moved down by 10 pt expressed in mm, about 3.5 mm, to turn the top of the first
			// line into the position TestPdf.Lines takes. Page numbers passed on are 1-based.
			return TestPdf.Write(_sFile, TestPdf.A4, _aPages.Length,
				_aPages.SelectMany((page, i) => page.SelectMany(t => TestPdf.Lines(t.x, t.y + 10 / TestPdf.PtPerMm, t.s, i + 1))).ToArray());
		}

		static string Tmp(string _sName) { return Path.Combine(TestEnv.NewFolder("letterpdf"), _sName); }

		static string Scan(string _sPdf, int _Page, DRect _rcMm)
		{
			PdfReader r = new PdfReader(_sPdf);
			// The reader is closed even when the scan throws, so the file is not left open for the
			// next step.
			try { return PdfPrintUtils.ScanTextRectangle(r, _Page, _rcMm); }
			finally { r.Close(); }
		}

		/// <summary>
		/// This is the whole A4 page, 210 x 297 mm.
		/// </summary>
		static string PageText(string _sPdf, int _Page) { return Scan(_sPdf, _Page, new DRect(0, 0, 210, 297)); }

		static int PageCount(string _sPdf) { PdfReader r = new PdfReader(_sPdf); try { return r.NumberOfPages; } finally { r.Close(); } }

		/// <summary>Narrow filled shapes (bars, modules) inside a rectangle given in mm from the page's top left.</summary>
		static int Bars(string _sPdf, int _Page, DRect _rcMm)
		{
			// k is points per mm, about 2.835. A shape counts only if it is under 2.5 mm wide and
			// lies within the rectangle, allowing 1 pt slack on each side.
			const double k = 72 / 25.4;
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(_sPdf))
			{
				var page = doc.GetPage(_Page);
				// PdfPig measures y upwards from the page bottom, so the mm edges are flipped
				// against page.Height. Sub-paths with no bounding rectangle are skipped.
				return page.Paths.Where(p => p.IsFilled).SelectMany(p => p).Select(sp => sp.GetBoundingRectangle())
					.Count(b => b.HasValue && b.Value.Width < 2.5 * k && b.Value.Left >= _rcMm.Left * k - 1 && b.Value.Right <= _rcMm.Right * k + 1
						&& b.Value.Bottom >= page.Height - _rcMm.Bottom * k - 1 && b.Value.Top <= page.Height - _rcMm.Top * k + 1);
			}
		}

		static FenveviaEnvelopeInfo Envelope(int _ID, FenveviaDatabase _db)
		{
			var env = new FenveviaEnvelopeInfo(_ID, ORG);
			env.LoadFromDbase(_db);
			return env;
		}

		/// <summary>
		/// Stamp positions are relative to the envelope box. For envelope 501 the address is at (20
		/// + 6, 45 + 6) = (26, 51) mm.
		/// </summary>
		static DRect At(FenveviaEnvelopeInfo _env, int _x, int _y, int _w, int _h) { return new DRect(_env.Box.X + _x, _env.Box.Y + _y, _w, _h); }

		/// <summary>Front (1 page) and continuation sheets at the background's file names (the code's own form of the path).</summary>
		static FenveviaBackgroundInfo Backgrounds(FenveviaBackgroundInfo _BGI)
		{
			// The background file's folder may not exist yet; MakePdf writes only the file.
			Directory.CreateDirectory(Path.GetDirectoryName(_BGI.BackgroundPdfFileName));
			// The sheet text sits at (150, 10) mm, outside envelope 501's box and away from the
			// body text at x 20. A scan therefore shows whether a sheet is present without it
			// mixing into the other text.
			MakePdf(_BGI.BackgroundPdfFileName, new[] { (150f, 10f, "FRONTSHEET") });
			MakePdf(_BGI.ContinuationPdfFileName, new[] { (150f, 10f, "CONTSHEET") });
			return _BGI;
		}

		// ---- address ---------------------------------------------------------------------------------------------
		[Fact]
		public void AddressIsReadFromTheEnvelopeWindowOfThePdf()
		{
			FenveviaDatabase db = Db();
			try
			{
				// Envelope 1 is not among the rows written by Db(), so its box comes from the test
				// database.
				DRect box = Envelope(1, db).Box;
				string sPdf = MakePdf(Tmp("a3.pdf"),
					new[] { (box.X + 5f, box.Y + 6f, "Mrs J Brown\n3 Mill Lane\nExeter\nEX1 1AA"), (20f, 150f, "Dear Mrs Brown, body text") },
					new[] { (20f, 60f, "Page two body text") });

				var li = new FenveviaLetterInfo(sPdf, ORG);
				li.LoadFromPdfFile(true, db);
				// The address is compared line by line by joining it with | and splitting again.
				Assert.Equal(new[] { "Mrs J Brown", "3 Mill Lane", "Exeter", "EX1 1AA" }, li.Address.ToString("|").Split('|'));

				// EX1 has no sort code: with the SSC/DPS check ignored the letter still validates
				var wli = new FenveviaWebLetterInfo(sPdf, USER, ORG);
				wli.LoadAndValidatePdfFile(0, null, true, false, db);
				Assert.Equal(2, wli.Pages);
				Assert.Equal("EX1 1AA", wli.Address.PostCode);
				Assert.Equal("Mrs J Brown", wli.Address.Recipient);
				// EX1 has no SSCPostcodes row, so the sort code stays empty rather than null.
				Assert.Equal("", wli.Address.SSC);
			}
			finally { FenveviaDatabase.Close(db); }
		}

		// ---- address validity -----------------------------------------------------------------------------------------
		// checking the town and the delivery point (0x60) fills the DPS; checking the postcode only (0), the town is not
		// looked up and a miss in the address file only leaves the DPS empty
		[Theory]
		[InlineData(ADDRESS, 0x60, "1A")]
		[InlineData("Mr A Smith\n12 Fore Street\nDartington\nTQ9 5ZZ", 0, "")]
		public void ValidAddressPassesWithSortCodeAndDeliveryPoint(string _sAddress, int _OrgFlags, string _sDPS)
		{
			FenveviaDatabase db = Db();
			try
			{
				// No PDF is needed, so the file name is empty. Only the address set here is
				// checked.
				var wli = new FenveviaWebLetterInfo("", USER, ORG) { Address = new FenveviaAddressInfo(_sAddress) };
				wli.CheckAddressValidity(_OrgFlags, false, db, HandOver());
				// Both cases share TQ9 sector 5, so both resolve to TQZ and zone B even though the
				// second postcode and town are not in the address file.
				Assert.Equal("TQZ", wli.Address.SSC);
				Assert.Equal('B', wli.Address.Zone);
				Assert.Equal(_sDPS, wli.Address.DPS);
			}
			finally { FenveviaDatabase.Close(db); }
		}

		/// <summary>
		/// The flags follow the comment above: 0x20 checks the post town and 0x40 checks the
		/// delivery point in the address file.
		/// </summary>
		[Theory]
		[InlineData("TQ9 5AB", 0, FenveviaPostLetterException.ErrorCodes.NotEnoughAddress)]                                    // one line
		[InlineData("Mr A Smith\n1 High Street\nNowhere\nZZ9 9ZZ", 0, FenveviaPostLetterException.ErrorCodes.InvalidAddress)] // no SSC for the postcode
		[InlineData("Mr A Smith\n12 Fore Street\nDartington\nTQ9 5AB", 0x20, FenveviaPostLetterException.ErrorCodes.InvalidAddress)] // post town checked, not found
		[InlineData("Mr A Smith\n12 Fore Street\nPlymouth\nTQ9 5AB", 0x20, FenveviaPostLetterException.ErrorCodes.InvalidAddress)] // post town of another sort code
		[InlineData("Mr A Smith\n9 Unknown Road\nTotnes\nTQ9 5ZZ", 0x40, FenveviaPostLetterException.ErrorCodes.InvalidAddress)] // not in the address file
		public void CheckAddressValidityRaisesItsCode(string _sAddress, int _OrgFlags, FenveviaPostLetterException.ErrorCodes _Code)
		{
			FenveviaDatabase db = Db();
			try
			{
				var wli = new FenveviaWebLetterInfo("", USER, ORG) { Address = new FenveviaAddressInfo(_sAddress) };
				var e = Assert.Throws<FenveviaPostLetterException>(() => wli.CheckAddressValidity(_OrgFlags, false, db, HandOver()));
				Assert.Equal(_Code, e.Code);
			}
			finally { FenveviaDatabase.Close(db); }
		}

		[Fact]
		public void AnotherAddressOnALaterPageIsRejected()
		{
			FenveviaDatabase db = Db();
			try
			{
				DRect box = Envelope(1, db).Box;
				string sPdf = MakePdf(Tmp("a4.pdf"), new[] { (box.X + 5f, box.Y + 6f, "Mrs J Brown\n3 Mill Lane\nExeter\nEX1 1AA") },
					new[] { (box.X + 5f, box.Y + 6f, "Mr B Green\n4 Mill Lane\nExeter\nEX1 1AB") });
				var wli = new FenveviaWebLetterInfo(sPdf, USER, ORG);
				// Without BlockOtherAddresses the second page's address would not be checked. With
				// it, the error is fatal rather than a warning, and the message names page 2.
				var e = Assert.Throws<FenveviaPostLetterException>(() => wli.LoadAndValidatePdfFile((int)DbaseUtils.OrganisationFlags.BlockOtherAddresses, null, true, false, db));
				Assert.Equal(FenveviaPostLetterException.ErrorCodes.OtherAddresses, e.Code);
				Assert.False(e.Warning);
				Assert.Contains("2", e.InnerMessage);
			}
			finally { FenveviaDatabase.Close(db); }
		}

		// ---- PostCoder, CBC -----------------------------------------------------------------------------------
		[Fact]
		public void FastPostCoderFindsTheDeliveryPoint()
		{
			FastPostCoder fpc = HandOver();
			// conf and sPostCode are passed by ref and reused by the second lookup, which must
			// overwrite both.
			var conf = FenveviaAddressInfo.AddressConfidence.Unknown;
			string sPostCode = "";
			Assert.Equal("1B", fpc.GetAddressDPS(new FenveviaAddressInfo("Mr A Smith\n14 Fore Street\nTotnes\nTQ9 5AB"), ref conf, ref sPostCode));
			Assert.Equal(FenveviaAddressInfo.AddressConfidence.Correct, conf);

			// a wrong postcode on a known street and town: corrected
			Assert.Equal("1A", fpc.GetAddressDPS(new FenveviaAddressInfo("Mr A Smith\n12 Fore Street\nTotnes\nTQ9 5XX"), ref conf, ref sPostCode));
			Assert.Equal(FenveviaAddressInfo.AddressConfidence.PostcodeModified, conf);
			Assert.Equal("TQ9 5AB", sPostCode);
		}

		[Fact]
		public void PostCoderIsNotLicensedSoListsNoAddresses()
		{
			// The install folder and registry are set up first, so the failure below is about the
			// licence rather than a missing install.
			PostCoder();
			string sError;
			Assert.False(PostcoderServices.PostcoderLicensed(out sError));
			Assert.Contains("not licensed", sError);
			// An unlicensed lookup returns an empty string rather than throwing.
			Assert.Equal("", PostcoderServices.GetAddressesInPostcode("TQ9 5AB"));
			Assert.ThrowsAny<Exception>(() => new FastPostCoder());
		}

		[Theory]
		[InlineData("SN3 4RD", "1A", 'K')]  // letter
		[InlineData("TQ9 5AB", "1A", '6')]  // digit
		[InlineData("SN3 4RD", "9Z", 'H')]  // a sum that divides by 6
		public void CbcCheckDigit(string _sPostCode, string _sDPS, char _cCheck)
		{
			Assert.Equal(_cCheck, PostcoderServices.CalculateCBCCheckDigit(_sPostCode, _sDPS));
		}

		// ---- stamping --------------------------------------------------------------------------------------------
		[Fact]
		public void StampAddressDrawsAddressSortTextAndBarcodes()
		{
			FenveviaDatabase db = Db();
			try
			{
				// This prepares the Mailmark string beforehand.
				// FinalPdfIsDuplexedForSimplexAndStampedWithMailmark covers the case where nothing
				// has prepared it.
				FenveviaAddressInfo.InitialiseMailmarkString();
				var li = new FenveviaLetterInfo(MakePdf(Tmp("c5.pdf"), new[] { (20f, 150f, "Body text") }), ORG) { ID = 42 };
				li.LoadFromPdfFile();
				li.Address = new FenveviaAddressInfo(ADDRESS, 0, "TQZ", "5B");
				li.StampAddress(ENV, true, true, DbaseUtils.SortBarcode.Both, db, '1');

				FenveviaEnvelopeInfo env = li.Address.Envelope;
				Assert.Equal(ENV, env.ID);
				Assert.Equal(ADDRESS, Scan(li.PdfFileName, 1, At(env, env.Addr_X, env.Addr_Y, 50, 20)));
				Assert.Equal("5B", Scan(li.PdfFileName, 1, At(env, env.SSC_X, env.SSC_Y, 25, 6)));
				// The CBC text is the postcode without its space, then the DPS, then the check
				// digit, all in brackets.
				Assert.Equal("(TQ95AB5B" + PostcoderServices.CalculateCBCCheckDigit("TQ9 5AB", "5B") + ")", Scan(li.PdfFileName, 1, At(env, env.CBC_X, env.CBC_Y, 45, 8)));
				// More than 20 narrow filled shapes inside the area tells a barcode apart from
				// text, which adds no filled paths.
				Assert.True(Bars(li.PdfFileName, 1, At(env, env.UID_X, env.UID_Y, 55, 15)) > 20, "Code 128 UID");
				Assert.True(Bars(li.PdfFileName, 1, At(env, env.MM_X, env.MM_Y, 20, 20)) > 20, "Mailmark DataMatrix");

				// no DPS: the default 9Z is printed and the check digit is worked out over it
				var nodps = new FenveviaLetterInfo(MakePdf(Tmp("c5-nodps.pdf"), new[] { (20f, 150f, "Body text") }), ORG) { ID = 43 };
				nodps.LoadFromPdfFile();
				nodps.Address = new FenveviaAddressInfo("Mr B Jones\n7 Harbour View\nFalmouth\nTR11 3QA", 0, "FALM", "");
				nodps.StampAddress(ENV, false, false, DbaseUtils.SortBarcode.CBC, db, '1');
				// TR11 3QA with the default DPS 9Z gives TR113QA9Z, followed by check digit N.
				Assert.Equal("(TR113QA9ZN)", Scan(nodps.PdfFileName, 1, At(env, env.CBC_X, env.CBC_Y, 45, 8)));

				// no address to stamp: the error reaches the caller and the letter keeps its own file
				string sOwn = MakePdf(Tmp("c5-noaddr.pdf"), new[] { (20f, 150f, "Body text") });
				var noaddr = new FenveviaLetterInfo(sOwn, ORG) { ID = 44 };
				noaddr.LoadFromPdfFile();
				Assert.ThrowsAny<Exception>(() => noaddr.StampAddress(ENV, false, false, DbaseUtils.SortBarcode.None, db, '1'));
				// After the failure the letter must still point at its own file, and that file
				// must still exist.
				Assert.Equal((sOwn, true), (noaddr.PdfFileName, File.Exists(sOwn)));
			}
			finally { FenveviaDatabase.Close(db); }
		}

		[Fact]
		public void AddressMetadataKeepsUserAndOrganisationApart()
		{
			// The user (7) and the organisation (501) have different values, so swapping the two
			// metadata keys would show.
			var li = new FenveviaLetterInfo(MakePdf(Tmp("c6.pdf"), new[] { (20f, 150f, "Body text") }), ORG) { SendingUserID = USER, Address = new FenveviaAddressInfo(ADDRESS) };
			li.LoadFromPdfFile();
			li.WriteAddressMetadata("01");
			Assert.Equal(USER.ToString(), PdfMetaData.Get(li.PdfFileName, PdfMetaData.KEY_ORIGINALUSERID));
			Assert.Equal(ORG.ToString(), PdfMetaData.Get(li.PdfFileName, PdfMetaData.KEY_ORIGINALORGANISATIONID));
		}

		// ---- background --------------------------------------------------------------------------------------------
		[Theory]
		[InlineData(true, 0, "FRONTSHEET|CONTSHEET|CONTSHEET")]
		[InlineData(false, 0, "FRONTSHEET||CONTSHEET")]        // a one-page front has no back for page 2
		[InlineData(false, 1, "FRONTSHEET||")]                 // supplements get no background
		public void BackgroundMergedUnderLetterPages(bool _bSimplex, int _Supplements, string _sExpected)
		{
			var bgi = Backgrounds(new FenveviaBackgroundInfo(502, ORG));
			string sPdf = MakePdf(Tmp("d2.pdf"), new[] { (20f, 150f, "Page1") }, new[] { (20f, 150f, "Page2") }, new[] { (20f, 150f, "Page3") });
			string sOut = Tmp("d2-merged.pdf");
			// 0 is the success result. The merged file keeps the letter's three pages.
			Assert.Equal(0, PdfPrintUtils.MergeFileWithBackground(sOut, sPdf, bgi, _bSimplex, _Supplements));
			string[] asExpected = _sExpected.Split('|');
			Assert.Equal(3, PageCount(sOut));
			for (int p = 1; p <= 3; p++)
			{
				string s = PageText(sOut, p);
				Assert.Contains("Page" + p, s);
				// Each page must show exactly the expected sheet; an empty expectation means
				// neither sheet.
				foreach (string sSheet in new[] { "FRONTSHEET", "CONTSHEET" })
					Assert.Equal(sSheet == asExpected[p - 1], s.Contains(sSheet));
			}
		}

		// ---- preview, final -------------------------------------------------------------------------------------
		[Fact]
		public void PreviewHasBackgroundAndStampedAddress()
		{
			FenveviaDatabase db = Db();
			FenveviaEnvelopeInfo env1;
			try { env1 = Envelope(1, db); }
			finally { FenveviaDatabase.Close(db); }
			Backgrounds(new FenveviaBackgroundInfo(BACK, ORG));
			var wli = new FenveviaWebLetterInfo(MakePdf(Tmp("a6.pdf"), new[] { (20f, 150f, "Page1") }, new[] { (20f, 150f, "Page2") }), USER, ORG)
				{ Address = new FenveviaAddressInfo(ADDRESS), BackgroundID = BACK, Simplex = true };

			FenveviaWebLetterInfo preview = wli.CreatePreviewPDF();
			// The preview is written to a new file and leaves the letter's own PDF as it was.
			Assert.NotEqual(wli.PdfFileName, preview.PdfFileName);
			Assert.Equal(2, PageCount(preview.PdfFileName));
			Assert.Contains("FRONTSHEET", PageText(preview.PdfFileName, 1));
			Assert.Contains("CONTSHEET", PageText(preview.PdfFileName, 2));
			// CreatePreviewPDF is given no envelope, and the stamp is expected at envelope 1's
			// positions.
			Assert.Equal(ADDRESS, Scan(preview.PdfFileName, 1, At(env1, env1.Addr_X, env1.Addr_Y, 50, 20)));
			// This area is wider (28 mm) to take the placeholder printed while the letter has no
			// DPS.
			Assert.Equal("XX1111-111", Scan(preview.PdfFileName, 1, At(env1, env1.SSC_X, env1.SSC_Y, 28, 6))); // no DPS yet
			Assert.True(Bars(preview.PdfFileName, 1, At(env1, env1.UID_X, env1.UID_Y, 55, 15)) > 20, "Code 128 UID");
		}

		[Fact]
		public void UploadedLetterheadIsTheBackgroundOfPreviewAndFinal()
		{
			// The database is opened only to make sure the rows exist, then closed.
			FenveviaDatabase.Close(Db());
			// UseAsBackground turns this attachment into the letterhead for both the preview and
			// the final PDF, with no background ID set.
			var head = new FenveviaAttachmentInfo(MakePdf(Tmp("own-head.pdf"), new[] { (150f, 10f, "OWNHEAD") }), ORG) { UseAsBackground = true };
			head.LoadFromPdfFile(false, null);
			var wli = new FenveviaWebLetterInfo(MakePdf(Tmp("own-body.pdf"), new[] { (20f, 150f, "Page1") }), USER, ORG) { Address = new FenveviaAddressInfo(ADDRESS) };
			wli.Attachments.Add(head);

			Assert.Contains("OWNHEAD", PageText(wli.CreatePreviewPDF().PdfFileName, 1));
			Assert.Contains("OWNHEAD", PageText(wli.CreateFinalPDFWithoutAttachmentFiles(null, null, null, null).PdfFileName, 1));
		}

		[Fact]
		public void FinalPdfIsDuplexedForSimplexAndStampedWithMailmark()
		{
			FenveviaDatabase db = Db();
			FenveviaEnvelopeInfo env;
			var oi = new FenveviaOutputInfo(OUT);
			try { env = Envelope(ENV, db); oi.LoadFromDbase(db); }
			finally { FenveviaDatabase.Close(db); }
			// a fresh process: nothing has prepared the Mailmark string yet
			typeof(FenveviaAddressInfo).GetProperty("MailmarkString").SetValue(null, null);
			var bgi = Backgrounds(new FenveviaBackgroundInfo(503, ORG));
			var wli = new FenveviaWebLetterInfo(MakePdf(Tmp("a7.pdf"), new[] { (20f, 150f, "Page1") }, new[] { (20f, 150f, "Page2") }), USER, ORG)
				{ ID = 42, Address = new FenveviaAddressInfo(ADDRESS, 0, "TQZ", "1A"), Simplex = true };

			FenveviaWebLetterInfo final = wli.CreateFinalPDFWithoutAttachmentFiles(null, bgi, env, oi);
			string sPdf = final.PdfFileName;
			// A two-page simplex letter comes back as duplex, with a blank back after each page:
			// pages 2 and 4 carry no text.
			Assert.False(final.Simplex);
			Assert.Equal(4, PageCount(sPdf));
			Assert.Contains("FRONTSHEET", PageText(sPdf, 1));
			Assert.Contains("CONTSHEET", PageText(sPdf, 3));
			Assert.Equal("", PageText(sPdf, 2));
			Assert.Equal("", PageText(sPdf, 4));
			Assert.Equal(ADDRESS, Scan(sPdf, 1, At(env, env.Addr_X, env.Addr_Y, 50, 20)));
			Assert.Equal("1A", Scan(sPdf, 1, At(env, env.SSC_X, env.SSC_Y, 25, 6)));
			Assert.True(Bars(sPdf, 1, At(env, env.MM_X, env.MM_Y, 20, 20)) > 20, "Mailmark DataMatrix");
			Assert.True(Bars(sPdf, 1, At(env, env.UID_X, env.UID_Y, 55, 15)) > 20, "Code 128 UID");
			// A Mailmark output prints the DataMatrix instead of a CBC, so the CBC area stays
			// empty.
			Assert.Equal("", Scan(sPdf, 1, At(env, env.CBC_X, env.CBC_Y, 40, 8))); // Mailmark output: no CBC
		}
	}
}
