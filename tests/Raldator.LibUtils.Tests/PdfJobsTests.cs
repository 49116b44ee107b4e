/*
 * Tests for the PDF jobs: reading an address from text, from CSV fields or from a PDF page's
 * address window, joining files with duplex padding, imposing pages 2-up and 4-up and separating
 * them again, header sheets, resizing, blank pages and text search inside a rectangle. Input PDFs
 * are written by TestPdf, most with one labelled line per page. Results are checked through two
 * readers. Texts extracts the text inside each page's box, and Sizes gives each page's shown size
 * in whole millimetres. Page order, blanks and imposition therefore show up as compact strings
 * such as "P1||P2".
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Xunit;
using DRect = System.Drawing.Rectangle;

namespace Raldator.LibUtils.Tests
{
	/// <summary>The address from text, CSV fields or a PDF's address window, joining PDFs, imposing pages,
	/// header sheet, resizing, blank page and text inside a rectangle, on PDFs made here.</summary>
	public class PdfJobsTests
	{
		readonly string m_sDir = TestEnv.NewFolder("pdfjobs");

		// _nPages pages, each with "<prefix><page number>" at the same place
		string Numbered(string _sPrefix, iTextSharp.text.Rectangle _rc, int _nPages)
		{
			// Each page gets one tuple: its page number, the position 50, 100 and the text. Prefix
			// "A" with three pages gives pages reading "A1", "A2" and "A3".
			return TestPdf.Write(F(_sPrefix + ".pdf"), _rc, _nPages, Enumerable.Range(1, _nPages).Select(p => (p, 50f, 100f, _sPrefix + p)).ToArray());
		}

		string F(string _sName) { return Path.Combine(m_sDir, _sName); }

		/// <summary>
		/// The reader is closed in finally even when the function throws, and the function's value
		/// is handed back.
		/// </summary>
		static T Read<T>(string _sFile, Func<PdfReader, T> _f)
		{
			PdfReader r = new PdfReader(_sFile);
			try { return _f(r); } finally { r.Close(); }
		}

		// the text drawn inside each page's box, pages joined by '|'
		static string Texts(string _sFile)
		{
			// The region filter keeps only text inside the page box. A blank page gives an empty
			// entry between separators, as in "A1|A2|A3||B1|".
			return Read(_sFile, r => string.Join("|", Enumerable.Range(1, r.NumberOfPages).Select(p => PdfTextExtractor.GetTextFromPage(r, p,
				new FilteredTextRenderListener(new LocationTextExtractionStrategy(), new RegionTextRenderFilter(r.GetPageSize(p)))).Trim())));
		}

		// each page's size as shown, in whole mm, pages joined by ','
		static string Sizes(string _sFile)
		{
			// The size is taken with rotation applied and rounded to whole millimetres, so an A4
			// portrait page reads "210x297".
			return Read(_sFile, r => string.Join(",", Enumerable.Range(1, r.NumberOfPages).Select(p => r.GetPageSizeWithRotation(p))
				.Select(rc => Math.Round(FenveviaPaperInfo.Pt2Mm(rc.Width)) + "x" + Math.Round(FenveviaPaperInfo.Pt2Mm(rc.Height)))));
		}

		/* ---- address ---- */

		[Fact]
		public void AddressFromPdfPageWindow()
		{
			string f = TestPdf.Write(F("letter.pdf"), TestPdf.A4, 1, TestPdf.Mm(25, 52, "Private and Confidential"), TestPdf.Mm(25, 57, "Mr J Smith"),
				TestPdf.Mm(25, 62, "1 High Street"), TestPdf.Mm(25, 67, "Taunton"), TestPdf.Mm(25, 72, "TA1 1JJ"), TestPdf.Mm(130, 57, "Our ref: AB12 3CD"), TestPdf.Mm(25, 100, "Dear Mr Smith"));

			// The window spans 20–110 mm across and 45–85 mm down. The lines at x 25 and y 52–72
			// fall inside it, while the reference at x 130 and the greeting at y 100 fall outside.
			FenveviaAddressInfo addr = Read(f, r => new FenveviaAddressInfo(r, 1, new DRect(20, 45, 90, 40)));

			Assert.Equal("Private and Confidential\nMr J Smith\n1 High Street\nTaunton\nTA1 1JJ", addr.ToString());
			Assert.Equal("TA1 1JJ", addr.PostCode);
			Assert.True(addr.ValidPostCodeFormat);
			// The recipient is the line after the confidentiality heading, not the first line of
			// the window.
			Assert.Equal("Mr J Smith", addr.Recipient);
		}

		[Fact]
		public void PdfAddressWithoutPostcodeGetsEmptyPostcodeLine_AndLeadingNumberLineIsDropped()
		{
			string f = TestPdf.Write(F("nopc.pdf"), TestPdf.A4, 1, TestPdf.Mm(25, 52, "123"), TestPdf.Mm(25, 57, "Mr J Smith"), TestPdf.Mm(25, 62, "1 High Street"), TestPdf.Mm(25, 67, "Taunton"));

			// The bare number on the first line is dropped. With no postcode found, the address
			// ends in an empty postcode line, hence the trailing "\n".
			FenveviaAddressInfo addr = Read(f, r => new FenveviaAddressInfo(r, 1, new DRect(20, 45, 90, 40), (int)FenveviaAddressInfo.AddressInfoOptions.SimpleTextExtraction));

			Assert.Equal("Mr J Smith\n1 High Street\nTaunton\n", addr.ToString());
			Assert.Equal("", addr.PostCode);
			Assert.False(addr.ValidPostCodeFormat);
		}

		[Fact]
		public void AddressFromTextAndCsvFields()
		{
			// Both "\r\n" and "\n" end a line, and the comma splits the street from the town.
			var addr = new FenveviaAddressInfo("Confidential\r\nMrs A Jones\n10 Downing Street, London SW1A 2AA", 0, "SSC1", "1AB") { Zone = 'L' };

			Assert.Equal("Mrs A Jones", addr.Recipient);
			Assert.Equal("SW1A 2AA", addr.PostCode);
			// "-1" leaves out the first line and "-P" the postcode line, and the recipient still
			// skips the heading.
			Assert.Equal("Mrs A Jones\n10 Downing Street\nLondon\nSW1A 2AA", addr.ToString("-1"));
			Assert.Equal("Confidential\nMrs A Jones\n10 Downing Street\nLondon", addr.ToString("-P"));
			Assert.Equal("Confidential<br />Mrs A Jones<br />10 Downing Street<br />London", addr.ToString("BR-P"));
			// CSV gives the four lines quoted, then three empty fields, so the unquoted postcode
			// is the eighth field.
			Assert.Equal("\"Confidential\",\"Mrs A Jones\",\"10 Downing Street\",\"London\",,,,SW1A 2AA", addr.ToString("CSV"));
			// VAL appends the SSC and the zone, separated by a space, and then the DPS cut to two
			// characters: "1AB" gives "1A".
			Assert.Equal(addr.ToString("CSV") + ",SSC1 L,1A", addr.ToString("VAL"));

			// fields up to the postcode column, empty ones dropped
			var csv = new FenveviaAddressInfo(new[] { "Mr B Brown", "", "2 Low Road", "Bristol", "BS1 4DJ", "ignored" }, 4);
			Assert.Equal("Mr B Brown|2 Low Road|Bristol|BS1 4DJ", csv.ToString("|"));
			Assert.True(csv.ValidPostCodeFormat);
		}

		[Theory]
		[InlineData("Mr X\n1 Road\nTA1 1JJ", "TA1 1JJ", true)]				// a line of its own
		[InlineData("Mr X\n1 Road\nLondon SW1A 1AA", "SW1A 1AA", true)]		// two words ending a line
		[InlineData("Mr X\n1 Road, Burnley BB101AB", "BB101AB", true)]		// one word ending a line, no space
		[InlineData("Mr X\n1 Road\nD02 X285", "D02 X285", true)]			// Irish Eircode
		[InlineData("Mr X\n1 Road\nTaunton", "Taunton", false)]				// none: the last line stays
		public void PostcodeIsRecognisedAtTheEndOfTheAddress(string _sAddr, string _sPostCode, bool _bValid)
		{
			var addr = new FenveviaAddressInfo(_sAddr);
			Assert.Equal(_sPostCode, addr.PostCode);
			Assert.Equal(_bValid, addr.ValidPostCodeFormat);
		}

		/* ---- joining ---- */

		[Fact]
		public void ConcatenateFiles_PadsEachFileToEvenPagesForDuplex()
		{
			string a = Numbered("A", TestPdf.A4, 3), b = Numbered("B", TestPdf.A4, 1);

			// In duplex each file is padded to an even page count: A's three pages become four and
			// B's one page becomes two, 6 in all.
			Assert.Equal(6, PdfPrintUtils.ConcatenateFiles(F("duplex.pdf"), new[] { a, b }, false));
			Assert.Equal("A1|A2|A3||B1|", Texts(F("duplex.pdf")));
			// With true no padding is added, 3 + 1 = 4 pages.
			Assert.Equal(4, PdfPrintUtils.ConcatenateFiles(F("simplex.pdf"), new[] { a, b }, true));
			Assert.Equal("A1|A2|A3|B1", Texts(F("simplex.pdf")));
		}

		[Fact]
		public void ConcatenateFiles_CountsSupplementsAndStartingSheets_AndTurnsOtherOrientation()
		{
			string a = Numbered("A", TestPdf.A4, 3), land = Numbered("L", TestPdf.A4Landscape, 1);
			int supplements = 0;
			int[] startingSheets = new int[0];

			// The file marked with "*" is joined after A's padded four pages, and its page plus
			// its padding blank are counted as 2 supplements.
			Assert.Equal(6, PdfPrintUtils.ConcatenateFiles(F("out.pdf"), new[] { a, "*" + land }, false, ref supplements, ref startingSheets));

			Assert.Equal(2, supplements);
			Assert.Equal(new[] { 3 }, startingSheets);			// page 5 is on sheet 3
			// The landscape page is turned to the A4 portrait size of the rest, and its text stays
			// readable as page 5.
			Assert.Equal("210x297,210x297,210x297,210x297,210x297,210x297", Sizes(F("out.pdf")));
			Assert.Equal("L1", Texts(F("out.pdf")).Split('|')[4]);
		}

		[Fact]
		public void ConcatenateFiles_OfADifferentPaperSizeOrAnUnreadableFileThrows()
		{
			string a = Numbered("A", TestPdf.A4, 2), a5 = Numbered("C", TestPdf.A5, 1);
			// An A5 file among A4 files throws rather than being joined.
			Assert.Throws<FenveviaDifferentPaperException>(() => PdfPrintUtils.ConcatenateFiles(F("out.pdf"), new[] { a, a5 }, false));

			// a file that is not a PDF is not left out of the letter unsaid
			File.WriteAllText(F("bad.pdf"), "not a pdf");
			Assert.ThrowsAny<Exception>(() => PdfPrintUtils.ConcatenateFiles(F("out2.pdf"), new[] { a, F("bad.pdf") }, false));
		}

		/* ---- imposing ---- */

		[Fact]
		public void DuplexifySwapMultiPrintSeparateAndCropMarks()
		{
			string a4 = Numbered("P", TestPdf.A4, 3);
			// The file is made duplex by a blank after each page, so 3 pages become 6.
			Assert.Equal(6, PdfPrintUtils.DulpexifyFile(F("dup.pdf"), a4));
			Assert.Equal("P1||P2||P3|", Texts(F("dup.pdf")));

			Assert.Equal(4, PdfPrintUtils.SwapPages(F("swap.pdf"), a4));
			// Pages are swapped in pairs after padding to an even count: (P1, P2) becomes P2, P1,
			// and (P3, blank) becomes blank, P3.
			Assert.Equal("P2|P1||P3", Texts(F("swap.pdf")));

			// 2-up: A4 pages on A3 landscape sheets, cut and stacked: sheet 1 front P1|P3, back P4|P2
			string four = Numbered("Q", TestPdf.A4, 4);
			Assert.Equal(2, PdfPrintUtils.MakeMultiPrintFile(F("2up.pdf"), four, FenveviaMultiPrintType.TwoUp, true));
			Assert.Equal("420x297,420x297", Sizes(F("2up.pdf")));
			// The back of the sheet mirrors the front's columns, so Q2 is printed behind Q1 and Q4
			// behind Q3 once the sheet is cut.
			Assert.Equal("Q1 Q3|Q4 Q2", Texts(F("2up.pdf")));
			// Separating cuts each A3 side into its two A4 halves and puts the pages back in order
			// Q1 to Q4.
			Assert.Equal(4, PdfPrintUtils.SeparateMultiPrintFile(F("2sep.pdf"), F("2up.pdf"), FenveviaMultiPrintType.TwoUp, false, false));
			Assert.Equal("210x297,210x297,210x297,210x297", Sizes(F("2sep.pdf")));
			Assert.Equal("Q1|Q2|Q3|Q4", Texts(F("2sep.pdf")));

			// 4-up: A5 pages on A3 portrait sheets, two rows
			string a5 = Numbered("R", TestPdf.A5, 8);
			Assert.Equal(2, PdfPrintUtils.MakeMultiPrintFile(F("4up.pdf"), a5, FenveviaMultiPrintType.FourUp, false));
			Assert.Equal("297x420,297x420", Sizes(F("4up.pdf")));
			// Each side holds two rows of two. The back again mirrors the columns row by row, so
			// R2 lies behind R1 and R6 behind R5.
			Assert.Equal("R1 R3\nR5 R7|R4 R2\nR8 R6", Texts(F("4up.pdf")));
			Assert.Equal(8, PdfPrintUtils.SeparateMultiPrintFile(F("4sep.pdf"), F("4up.pdf"), FenveviaMultiPrintType.FourUp, false, false));
			Assert.Equal(string.Join(",", Enumerable.Repeat("148x210", 8)), Sizes(F("4sep.pdf")));
			Assert.Equal("R1|R2|R3|R4|R5|R6|R7|R8", Texts(F("4sep.pdf")));

			PdfPrintUtils.DrawCropMarks(F("crop.pdf"), a4);
			// The crop marks change neither the page size nor the text inside the page box.
			Assert.Equal("210x297,210x297,210x297", Sizes(F("crop.pdf")));
			Assert.Equal("P1|P2|P3", Texts(F("crop.pdf")));
		}

		[Fact]
		public void SeparateMultiPrintFile_OfSimplexInputInsertsABlankAfterEachPage()
		{
			string four = Numbered("Q", TestPdf.A4, 4);
			PdfPrintUtils.MakeMultiPrintFile(F("2up.pdf"), four, FenveviaMultiPrintType.TwoUp, false);

			// With these flags a blank follows each separated page, so 4 pages become 8.
			Assert.Equal(8, PdfPrintUtils.SeparateMultiPrintFile(F("sep.pdf"), F("2up.pdf"), FenveviaMultiPrintType.TwoUp, true, true));
			Assert.Equal("Q1||Q2||Q3||Q4|", Texts(F("sep.pdf")));
		}

		/* ---- header sheet, resizing, blank page ---- */

		[Fact]
		public void HeaderSheetResizeAndBlankFile()
		{
			// The header sheet is built on this template, so it is written into the templates
			// folder before CreateHeaderSheet runs.
			TestPdf.Write(ProductSettings.TemplatesFolder + @"\LeadSheet.pdf", TestPdf.A4, 1, (1, 100f, 780f, "BATCH HEADER"));
			var a4 = new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait);
			var a5 = new FenveviaPaperInfo(FenveviaPaperSize.A5, FenveviaPaperOrientation.Portrait);

			PdfPrintUtils.CreateHeaderSheet(F("lead.pdf"), "BATCH42", 12, 34, new DateTime(2024, 5, 6, 7, 8, 0), true, false, a4);
			Assert.Equal("210x297,210x297", Sizes(F("lead.pdf")));
			// With these flags the first call gives two A4 pages, and the batch details are on the
			// second.
			string page2 = Texts(F("lead.pdf")).Split('|')[1];
			// The template text, batch name, both counts, the time to the minute and the reprint
			// mark must all appear.
			foreach (string s in new[] { "BATCH HEADER", "BATCH42", "12", "34", "2024-05-06 07:08", "** REPRINT **" })
				Assert.Contains(s, page2);

			// The second call gives one A5 page with no reprint mark.
			PdfPrintUtils.CreateHeaderSheet(F("lead5.pdf"), "BATCH43", 1, 2, DateTime.Now, false, true, a5);
			Assert.Equal("148x210", Sizes(F("lead5.pdf")));
			Assert.Contains("BATCH43", Texts(F("lead5.pdf")));
			Assert.DoesNotContain("REPRINT", Texts(F("lead5.pdf")));

			// The A4 pages are scaled onto A5 pages, and their text stays inside the smaller page
			// box.
			PdfPrintUtils.ResizeAndScalePages(F("small.pdf"), Numbered("P", TestPdf.A4, 2), a5);
			Assert.Equal("148x210,148x210", Sizes(F("small.pdf")));
			Assert.Equal("P1|P2", Texts(F("small.pdf")));

			PdfPrintUtils.CreateBlankFile(F("blank.pdf"), new FenveviaPaperInfo(FenveviaPaperSize.A5, FenveviaPaperOrientation.Landscape));
			Assert.Equal("210x148", Sizes(F("blank.pdf")));
			Assert.Equal("", Texts(F("blank.pdf")));

			// no LeadSheet.pdf in the templates folder: the header sheet is not handed back as made
			using (TestEnv.Settings("TemplatesFolder", m_sDir))
				Assert.ThrowsAny<Exception>(() => PdfPrintUtils.CreateHeaderSheet(F("nolead.pdf"), "BATCH44", 1, 1, DateTime.Now, false, true, a4));
		}

		/* ---- text inside a rectangle ---- */

		string TwoColumns()
		{
			// Two lines lie at x 30, y 60 and 65, one line beside them at x 120 and one line below
			// at y 90, so a rectangle can hold the first two and leave out the others.
			return TestPdf.Write(F("scan.pdf"), TestPdf.A4, 1, TestPdf.Mm(30, 60, "INSIDE TEXT"), TestPdf.Mm(30, 65, "SECOND LINE"), TestPdf.Mm(120, 60, "BESIDE"), TestPdf.Mm(30, 90, "BELOW"));
		}

		[Theory]
		[InlineData(false, "0")]
		[InlineData(true, "0")]
		[InlineData(false, "2")]	// the configured space-width divisor: OurLocationTextExtractionStrategy
		public void ScanTextRectangle_FindsOnlyTheTextInsideTheRectangle(bool _bSimple, string _sDivisor)
		{
			string f = TwoColumns();
			using (TestEnv.Settings("CustomExtractionStrategySpaceWidthDivisor", _sDivisor))
				try
				{
					// The divisor is read from the setting into a static field; the finally block
					// resets it so other tests start from 0.
					PdfPrintUtils.LoadCustomExtractionStrategySpaceWidthDivisor();
					// The rectangle spans 20–100 across and 50–70 down. Only the two lines at x 30
					// lie inside it, whether or not the simple extraction is used.
					Assert.Equal("INSIDE TEXT\nSECOND LINE", Read(f, r => PdfPrintUtils.ScanTextRectangle(r, 1, new DRect(20, 50, 80, 20), _bSimple)));
				}
				finally { PdfPrintUtils.CustomExtractionStrategySpaceWidthDivisor = 0; }
		}

		[Fact]
		public void FindInPage()
		{
			string f = TwoColumns();
			Read(f, r =>
			{
				// The search text spans the break between the two lines, so the lines are matched
				// as one run of words.
				Assert.True(PdfPrintUtils.FindInPage("TEXT SECOND", r, 1, new DRect(20, 50, 80, 20)));
				Assert.False(PdfPrintUtils.FindInPage("BESIDE", r, 1, new DRect(20, 50, 80, 20)));
				// Moving the rectangle to 100–180 across takes in the line beside and leaves the
				// others out.
				Assert.True(PdfPrintUtils.FindInPage("BESIDE", r, 1, new DRect(100, 50, 80, 20)));
				// An empty rectangle holds no text, so nothing is found.
				Assert.False(PdfPrintUtils.FindInPage("INSIDE", r, 1, DRect.Empty));
				return 0;
			});
		}
	}
}
