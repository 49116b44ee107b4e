using System;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils.Tests
{
	/// <summary>Writes small PDFs for tests with the iTextSharp API, as the library's own code does.</summary>
	public static class TestPdf
	{
		public static readonly Rectangle A4 = new Rectangle(595.28f, 841.89f), A4Landscape = new Rectangle(841.89f, 595.28f);
		public static readonly Rectangle A5 = new Rectangle(419.53f, 595.28f), A3Landscape = new Rectangle(1190.55f, 841.89f);

		public const float PtPerMm = FenveviaPaperInfo.PT_PER_MM;

		/// <summary>A text for Write on an A4 portrait page, _fXMm mm from the left with its baseline _fYMm mm from the top (as windows and scan boxes are given).</summary>
		public static (int Page, float X, float Y, string Text) Mm(float _fXMm, float _fYMm, string _sText, int _Page = 1)
		{
			// PDF y runs up from the bottom, so the depth from the top is taken off the A4 height;
			// other page sizes get the same A4-based y.
			return (_Page, _fXMm * PtPerMm, A4.Height - _fYMm * PtPerMm, _sText);
		}

		/// <summary>The lines of _sText (split at '\n') as Mm texts, each 12 pt below the one before.</summary>
		public static (int Page, float X, float Y, string Text)[] Lines(float _fXMm, float _fYMm, string _sText, int _Page = 1)
		{
			// The 12 pt step is turned into mm because Mm multiplies by PtPerMm again, so
			// consecutive lines land exactly 12 pt apart.
			return _sText.Split('\n').Select((s, i) => Mm(_fXMm, _fYMm + 12 * i / PtPerMm, s, _Page)).ToArray();
		}

		/// <summary>Writes the PDF _sPath with one page per entry of _aPageSizes (points, origin bottom-left) and each
		/// text (Arial 10 pt) on its page (1-based) with its baseline starting at X,Y points. Returns _sPath.</summary>
		public static string Write(string _sPath, Rectangle[] _aPageSizes, params (int Page, float X, float Y, string Text)[] _aTexts)
		{
			// An empty _aPageSizes passes All and then throws on index 0.
			if (_aPageSizes.All(r => r.Width == _aPageSizes[0].Width && r.Height == _aPageSizes[0].Height))
				return WriteSameSize(_sPath, _aPageSizes[0], _aPageSizes.Length, _aTexts);

			// pages of different sizes: one file per page, then copied together
			string[] asPages = new string[_aPageSizes.Length];
			for (int i = 0; i < asPages.Length; i++)
				asPages[i] = WriteSameSize(_sPath + "." + (i + 1) + ".pdf", _aPageSizes[i], 1,
					_aTexts.Where(t => t.Page == i + 1).Select(t => (1, t.X, t.Y, t.Text)).ToArray());
			Document document = new Document();
			using (FileStream fs = new FileStream(_sPath, FileMode.Create))
			{
				PdfCopy copy = new PdfCopy(document, fs);
				document.Open();
				foreach (string s in asPages)
					copy.AddPage(copy.GetImportedPage(new PdfReader(s), 1));
				document.Close();
			}
			// Deleted only after the merged document is closed, once every page has been copied.
			foreach (string s in asPages) File.Delete(s);
			return _sPath;
		}

		/// <summary>Writes _nPages pages of size _rcPage with the texts.</summary>
		public static string Write(string _sPath, Rectangle _rcPage, int _nPages, params (int Page, float X, float Y, string Text)[] _aTexts)
		{
			return Write(_sPath, Enumerable.Repeat(_rcPage, _nPages).ToArray(), _aTexts);
		}

		static string WriteSameSize(string _sPath, Rectangle _rcPage, int _nPages, (int Page, float X, float Y, string Text)[] _aTexts)
		{
			TestEnv.Folders();
			// Needs the Windows fonts folder; the font is embedded with CP1252, so only characters
			// in that code page print.
			BaseFont font = BaseFont.CreateFont(Environment.GetEnvironmentVariable("windir") + @"\Fonts\arial.ttf", BaseFont.CP1252, true);
			Document document = new Document(_rcPage);
			using (FileStream fs = new FileStream(_sPath, FileMode.Create))
			{
				PdfWriter writer = PdfWriter.GetInstance(document, fs);
				document.Open();
				for (int page = 1; page <= _nPages; page++)
				{
					document.NewPage();
					// A page holding only direct content can count as empty and be skipped by
					// NewPage; this blank paragraph keeps every page.
					document.Add(new Paragraph(" "));
					PdfContentByte cb = writer.DirectContent;
					cb.BeginText();
					cb.SetFontAndSize(font, 10);
					foreach (var t in _aTexts.Where(t => t.Page == page))
					{
						cb.SetTextMatrix(t.X, t.Y);
						cb.ShowText(t.Text);
					}
					cb.EndText();
				}
				document.Close();
			}
			return _sPath;
		}
	}
}
