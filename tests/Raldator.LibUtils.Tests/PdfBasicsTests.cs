/*
 * Tests for basic PDF handling: letter metadata stored in a PDF's info dictionary, conversions
 * from HTML, PDF and Word, and the mapping between page rectangles and paper sizes. Each test
 * builds its input PDFs with TestPdf in a folder of its own. It then checks the output by opening
 * it again with iTextSharp's PdfReader, for page counts and page sizes, or with System.Drawing for
 * thumbnails. Sizes are given in millimetres and turned into points through
 * FenveviaPaperInfo.Mm2Pt, so the paper-size checks run on the same conversion the library uses.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace Raldator.LibUtils.Tests
{
	/// <summary>Letter metadata, conversions (HTML, JPEG thumbnails, Word), paper sizes and page geometry.</summary>
	public class PdfBasicsTests
	{
		readonly string m_sFolder;

		/// <summary>
		/// xUnit creates a new instance of the class for each test, so each test writes its PDFs
		/// into a fresh folder and file names such as "paper.pdf" can be reused from test to test.
		/// </summary>
		public PdfBasicsTests() { m_sFolder = TestEnv.NewFolder("pdfbasics"); }

		/// <summary>A PDF of _iPages pages of _fWidthMm x _fHeightMm.</summary>
		string MakePdf(string _sName, float _fWidthMm, float _fHeightMm, int _iPages = 1)
		{
			// The iTextSharp Rectangle takes points, so the millimetre sizes are converted first;
			// 210 x 297 mm gives an A4 portrait page.
			return TestPdf.Write(Path.Combine(m_sFolder, _sName), new Rectangle(FenveviaPaperInfo.Mm2Pt(_fWidthMm), FenveviaPaperInfo.Mm2Pt(_fHeightMm)), _iPages);
		}

		static int Pages(string _sFile)
		{
			PdfReader reader = new PdfReader(_sFile);
			// The reader is closed in finally, so the file is not left open while a later step
			// rewrites or reads it again.
			try { return reader.NumberOfPages; } finally { reader.Close(); }
		}

		// ---------------- letter metadata

		[Fact]
		public void MetaData_PutThenGet()
		{
			string sFile = MakePdf("meta.pdf", 210, 297);
			// Put rewrites the file in place; the multi-line address must come back with its line
			// breaks intact, and the file must still have its single page.
			PdfMetaData.Put(sFile, PdfMetaData.KEY_ADDRESS, "Mr J Smith\n1 High Street\nTaunton\nTA1 1JJ");
			PdfMetaData.Put(sFile, PdfMetaData.KEY_SSC, "TA1 1");
			Assert.Equal("Mr J Smith\n1 High Street\nTaunton\nTA1 1JJ", PdfMetaData.Get(sFile, PdfMetaData.KEY_ADDRESS));
			Assert.Equal("TA1 1", PdfMetaData.Get(sFile, PdfMetaData.KEY_SSC));
			Assert.Equal(1, Pages(sFile));
		}

		[Fact]
		public void MetaData_ReplacedRemovedOrAbsent()
		{
			string sFile = MakePdf("meta2.pdf", 210, 297);
			PdfMetaData.Put(sFile, PdfMetaData.KEY_DPS, "1A");
			PdfMetaData.Put(sFile, PdfMetaData.KEY_ZONE, "3");
			// Putting the same key twice keeps only the last value.
			PdfMetaData.Put(sFile, PdfMetaData.KEY_DPS, "2B");				// replaces
			PdfMetaData.Put(sFile, PdfMetaData.KEY_ZONE, null);				// removes
			PdfReader reader = new PdfReader(sFile);
			try
			{
				Assert.Equal("2B", PdfMetaData.Get(reader, PdfMetaData.KEY_DPS));
				// A removed key and a key never written both read back as an empty string, not
				// null.
				Assert.Equal("", PdfMetaData.Get(reader, PdfMetaData.KEY_ZONE));
				Assert.Equal("", PdfMetaData.Get(reader, PdfMetaData.KEY_INSERTREF));
				// Putting null deletes the entry from the Info dictionary rather than storing an
				// empty value.
				Assert.False(reader.Info.ContainsKey(PdfMetaData.KEY_ZONE));
			}
			finally { reader.Close(); }
		}

		// ---------------- conversions

		[Theory]
		[InlineData(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait, 3)]
		[InlineData(FenveviaPaperSize.A5, FenveviaPaperOrientation.Landscape, 80)]
		[InlineData(FenveviaPaperSize.SR_A4, FenveviaPaperOrientation.Landscape, 3)]
		public void HtmlToPdf_PageCountAndPageSize(FenveviaPaperSize _Size, FenveviaPaperOrientation _Orientation, int _iParagraphs)
		{
			var html = new StringBuilder("<html><body>");
			for (int i = 1; i <= _iParagraphs; i++) html.Append("<p>Paragraph " + i + " of the letter.</p>");
			string sPdf = Path.Combine(m_sFolder, "html.pdf");
			var PI = new FenveviaPaperInfo(_Size, _Orientation);

			int iPages = PdfConverter.ConvertHtmlToPdf(html.Append("</body></html>").ToString(), sPdf, PI);

			Assert.Equal(Pages(sPdf), iPages);
			// Three paragraphs fit on one page at any of these sizes, while 80 paragraphs on A5
			// landscape run over; the threshold of 50 only separates the two kinds of case.
			Assert.Equal(_iParagraphs > 50, iPages > 1);
			FenveviaPaperInfo PIOut = FenveviaPaperInfo.GetPaperSizeFromPdfFile(sPdf);
			// The size and orientation read back from the written PDF must match the ones asked
			// for, including the SR size.
			Assert.Equal(PI.ToString(), PIOut.ToString());
		}

		[Fact]
		public void PdfToJpeg_WritesTheFirstTwoPagesImages()
		{
			string sPdf = MakePdf("thumbs.pdf", 210, 297, 3);
			string sOut = TestEnv.NewFolder("thumbs");

			string sFirst = PdfConverter.CreateImageFilesFromPdf(sPdf, sOut, "_p");

			// Each file name is the PDF's name plus the suffix plus a five-digit page number, and
			// the method returns the path of the first one.
			Assert.Equal(Path.Combine(sOut, "thumbs_p00001.jpg"), sFirst);
			string[] asFiles = Directory.GetFiles(sOut).Select(Path.GetFileName).OrderBy(s => s).ToArray();
			Assert.Equal(new[] { "thumbs_p00001.jpg", "thumbs_p00002.jpg" }, asFiles);		// thumbnails of the first two pages only
			using (var image = System.Drawing.Image.FromFile(sFirst))
			{
				Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
				// A4 is 297 / 210 ≈ 1.414 high for its width, so the thumbnail keeps the page's
				// shape.
				Assert.InRange(image.Height / (double)image.Width, 1.40, 1.43);
			}
		}

		[Fact]
		public void WordToPdf_NextToTheDocumentOrWhereAsked()
		{
			string sDoc = Path.Combine(m_sFolder, "letter.docx");
			// The file holds no Word content, but the conversion still has to give a one-page A4
			// portrait PDF.
			File.WriteAllText(sDoc, "not really Word");
			string sAsked = Path.Combine(m_sFolder, "asked.pdf");

			// With no target path, the PDF goes next to the document with ".pdf" appended to the
			// whole name, as in letter.docx.pdf.
			Assert.Equal(sDoc + ".pdf", PdfConverter.ConvertWordToPdf(sDoc));
			Assert.Equal(sAsked, PdfConverter.ConvertWordToPdf(sDoc, sAsked));
			Assert.Equal(1, Pages(sDoc + ".pdf"));
			Assert.Equal("A4Portrait", FenveviaPaperInfo.GetPaperSizeFromPdfFile(sAsked).ToString());
		}

		// ---------------- paper sizes and geometry

		[Theory]
		[InlineData(210, 297, "A4Portrait")]
		[InlineData(297, 210, "A4Landscape")]
		[InlineData(211.5f, 295.5f, "A4Portrait")]		// within 2 mm
		[InlineData(148, 210, "A5Portrait")]
		[InlineData(210, 148, "A5Landscape")]
		[InlineData(160, 225, "SR_A5Portrait")]
		[InlineData(225, 155, "SR_A5Landscape")]		// SR sizes allow trimmed sheets
		[InlineData(225, 320, "SR_A4Portrait")]
		[InlineData(313, 220, "SR_A4Landscape")]
		public void PaperInfo_FromAPdfPage(float _fWidthMm, float _fHeightMm, string _sPaper)
		{
			string sPdf = MakePdf("paper.pdf", _fWidthMm, _fHeightMm);
			PdfReader reader = new PdfReader(sPdf);
			try
			{
				// The rectangle constructor and the file-level helper must classify the same page
				// alike.
				var PI = new FenveviaPaperInfo(reader.GetPageSizeWithRotation(1));
				Assert.Equal(_sPaper, PI.ToString());
			}
			finally { reader.Close(); }
			Assert.Equal(_sPaper, FenveviaPaperInfo.GetPaperSizeFromPdfFile(sPdf).ToString());
		}

		[Fact]
		public void PaperInfo_TurnedPageIsLandscape()
		{
			string sPdf = MakePdf("turned.pdf", 210, 297);
			string sOut = Path.Combine(m_sFolder, "turned-out.pdf");
			PdfReader reader = new PdfReader(sPdf);
			// Only the page's /Rotate entry is set, and the media box stays 210 x 297 mm; the
			// turned page must still read as landscape.
			reader.GetPageN(1).Put(PdfName.ROTATE, new PdfNumber(90));
			var stamper = new PdfStamper(reader, new FileStream(sOut, FileMode.Create));
			stamper.Close();
			reader.Close();
			Assert.Equal("A4Landscape", FenveviaPaperInfo.GetPaperSizeFromPdfFile(sOut).ToString());
		}

		[Fact]
		public void PaperInfo_UnsupportedSizeThrows()
		{
			string sPdf = MakePdf("letter.pdf", 215.9f, 279.4f);					// US Letter
			PdfReader reader = new PdfReader(sPdf);
			Rectangle rc = reader.GetPageSizeWithRotation(1);
			reader.Close();

			var ex = Assert.Throws<FenveviaUnsupportedPaperException>(() => new FenveviaPaperInfo(rc));
			// The message gives whole millimetres cut down, not rounded: 215.9 x 279.4 shows as
			// 215 x 279.
			Assert.Contains("215 x 279 mm", ex.Message);
			Assert.True(FenveviaPaperInfo.IsLetterSize(rc));
			// The default paper info, A4 portrait, must not count as US Letter.
			Assert.False(FenveviaPaperInfo.IsLetterSize(new FenveviaPaperInfo().GetPageRect()));
			Assert.Equal("A4Portrait", FenveviaPaperInfo.GetPaperSizeFromPdfFile(sPdf).ToString());	// read as A4, the error traced
		}

		[Fact]
		public void PaperInfo_MmAndPointConversions()
		{
			Assert.Equal(595.27f, FenveviaPaperInfo.Mm2Pt(210), 2);
			Assert.Equal(210f, FenveviaPaperInfo.Pt2Mm(595.266f), 2);
			Rectangle rcPage = new FenveviaPaperInfo(FenveviaPaperSize.A5, FenveviaPaperOrientation.Landscape).GetPageRect();
			Assert.Equal(210f, FenveviaPaperInfo.Pt2Mm(rcPage).Width, 2);
			Assert.Equal(148f, FenveviaPaperInfo.Pt2Mm(rcPage).Height, 2);

			// an address window 20 mm from the left and 40 mm from the top, 90 x 30 mm, on A4 portrait
			var PI = new FenveviaPaperInfo();
			var window = new System.Drawing.Rectangle(20, 40, 90, 30);
			// The window's top is 40 mm from the top edge and its bottom 40 + 30 = 70 mm from it.
			// From the bottom of a 297 mm page that gives 257 mm and 227 mm, and the right edge is
			// 20 + 90 = 110 mm.
			Rectangle rcPts = FenveviaPaperInfo.TopRefMmToBottomRefPts(window, PI);
			Assert.Equal(FenveviaPaperInfo.Mm2Pt(20), rcPts.Left, 2);
			Assert.Equal(FenveviaPaperInfo.Mm2Pt(297 - 70), rcPts.Bottom, 2);
			Assert.Equal(FenveviaPaperInfo.Mm2Pt(110), rcPts.Right, 2);
			Assert.Equal(FenveviaPaperInfo.Mm2Pt(297 - 40), rcPts.Top, 2);
		}
	}
}
