// Plain stand-in for the HiQPdf HTML-to-PDF renderer used by Raldator.LibUtils, written from its callers
// (src/PdfConvert.cs, FenveviaPaperInfo.HiQPageSizeFromPaperInfo, FenveviaPaperLimits.GetHiQPdfRect).
// It is not HiQPdf and renders no HTML: ConvertHtmlToFile writes, with PDFsharp 6.2.4, a PDF of the page size, orientation
// and margins set, holding the HTML's text with the tags dropped (block tags and <br> break lines), wrapped and paginated.
// The text is set in the PDF standard font Helvetica (WinAnsi, not embedded) through PDFsharp's object layer, so this
// stand-in installs no PDFsharp font resolver (that global setting is left to the iTextSharp stand-in).
// ConversionInfo.PdfRegions has one entry per page. PdfRasterizer returns one blank white image per page in the page's
// proportions (1 pixel per point). It knows no valid SerialNumber: it always runs as an unlicensed copy would and writes
// an evaluation line at the foot of every page it makes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace HiQPdf
{
	public enum PdfColorSpace { Rgb, Grayscale }
	public enum RasterImageColorSpace { Rgb, Grayscale }
	public enum PdfPageOrientation { Portrait, Landscape }

	/// <summary>Page size in points (portrait dimensions; PdfPageOrientation.Landscape turns it).</summary>
	public class PdfPageSize
	{
		public PdfPageSize(float width, float height) { Width = width; Height = height; }
		public float Width { get; }
		public float Height { get; }
		public static PdfPageSize A4 { get { return new PdfPageSize(595f, 842f); } }
		public static PdfPageSize A5 { get { return new PdfPageSize(420f, 595f); } }
	}

	/// <summary>Page margins in points; the constructor's order is left, right, top, bottom.</summary>
	public class PdfMargins
	{
		public PdfMargins(float left, float right, float top, float bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
		public float Left { get; }
		public float Right { get; }
		public float Top { get; }
		public float Bottom { get; }
	}

	public class PdfDocumentControl
	{
		public PdfPageSize PageSize { get; set; } = PdfPageSize.A4;
		public PdfPageOrientation PageOrientation { get; set; }
		public PdfMargins Margins { get; set; } = new PdfMargins(0f, 0f, 0f, 0f);
		public PdfColorSpace ColorSpace { get; set; }
		public bool ForceFitPageWidth { get; set; }
	}

	/// <summary>One page of the converted HTML (the callers only count them).</summary>
	public class HtmlConversionPdfRegion { }

	public class HtmlConversionInfo
	{
		public HtmlConversionPdfRegion[] PdfRegions { get; internal set; }
	}

	public class HtmlToPdf
	{
		const string EvaluationLine = "HiQPdf Evaluation - made by an unlicensed copy (no valid serial number)";
		public string SerialNumber { get; set; }
		public PdfDocumentControl Document { get; } = new PdfDocumentControl();
		/// <summary>
		/// This stub keeps BrowserWidth and WaitBeforeConvert but never reads them. HiQPdf lays the
		/// HTML out at that browser width and waits that long before converting.
		/// </summary>
		public int BrowserWidth { get; set; }
		public int WaitBeforeConvert { get; set; }
		public HtmlConversionInfo ConversionInfo { get; private set; }

		/// <summary>
		/// This stub ignores baseUrl, so no images, style sheets or linked files are loaded. HiQPdf
		/// resolves the HTML's relative URLs against it.
		/// </summary>
		public void ConvertHtmlToFile(string html, string baseUrl, string outputPdfFile)
		{
			if (string.IsNullOrEmpty(outputPdfFile)) throw new ArgumentException("No output PDF file given", nameof(outputPdfFile));
			PdfPageSize ps = Document.PageSize;
			double w = Math.Min(ps.Width, ps.Height), h = Math.Max(ps.Width, ps.Height);
			if (Document.PageOrientation == PdfPageOrientation.Landscape) { double t = w; w = h; h = t; }
			PdfMargins m = Document.Margins;
			double left = m.Left, top = m.Top, boxW = Math.Max(10, w - m.Left - m.Right), bottomY = Math.Max(top + 10, h - m.Bottom);
			const double size = 10, lineH = size * 1.15;
			var regions = new List<HtmlConversionPdfRegion>();
			var pdf = new PlainPdf();
			double y = 0;
			Action newPage = () =>
			{
				pdf.NewPage(w, h);
				pdf.Text(Math.Max(left, 4), h - Math.Max(Math.Min(m.Bottom / 2, 20), 3) - 7, 7, EvaluationLine);
				regions.Add(new HtmlConversionPdfRegion());
				y = top;
			};
			newPage();
			foreach (string para in HtmlToText(html).Split('\n'))
				foreach (string line in Wrap(para, size, boxW))
				{
					if (y + lineH > bottomY && y > top) newPage();
					if (line.Length > 0) pdf.Text(left, y, size, line);
					y += lineH;
				}
			pdf.Save(outputPdfFile, "HiQPdf (stand-in, evaluation)");
			ConversionInfo = new HtmlConversionInfo { PdfRegions = regions.ToArray() };
		}

		/// <summary>The HTML's text: comments, head, script and style dropped; block tags and br break lines; entities decoded.</summary>
		static string HtmlToText(string html)
		{
			if (string.IsNullOrEmpty(html)) return "";
			const RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.Singleline;
			string s = Regex.Replace(html, @"<!--.*?-->", "", o);
			s = Regex.Replace(s, @"<(script|style|head|title)\b[^>]*>.*?</\1\s*>", "", o);
			s = Regex.Replace(s, @"\s+", " ");
			s = Regex.Replace(s, @"<br\b[^>]*>", "\n", o);
			s = Regex.Replace(s, @"</(p|h[1-6])\s*>", "\n\n", o);
			s = Regex.Replace(s, @"</?(p|div|tr|li|h[1-6]|table|ul|ol|blockquote|pre|hr|address|center)\b[^>]*>", "\n", o);
			s = Regex.Replace(s, @"</t[dh]\s*>", " ", o);
			s = Regex.Replace(s, @"<[^>]*>", "");
			s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ').Replace("\t", " ");
			s = Regex.Replace(s, @" *\n *", "\n");
			s = Regex.Replace(s, @"\n{3,}", "\n\n");
			s = Regex.Replace(s, @" {2,}", " ");
			return s.Trim('\n', ' ');
		}

		static IEnumerable<string> Wrap(string para, double size, double width)
		{
			if (para.Length == 0) { yield return ""; yield break; }
			var line = new StringBuilder();
			foreach (string word in para.Split(' '))
			{
				string w = word;
				string trial = line.Length == 0 ? w : line + " " + w;
				if (PlainPdf.Width(trial, size) <= width) { line.Clear().Append(trial); continue; }
				if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
				while (w.Length > 1 && PlainPdf.Width(w, size) > width)
				{
					int n = w.Length - 1;
					while (n > 1 && PlainPdf.Width(w.Substring(0, n), size) > width) n--;
					yield return w.Substring(0, n); w = w.Substring(n);
				}
				line.Append(w);
			}
			if (line.Length > 0) yield return line.ToString();
		}
	}

	public class PdfPageRasterImage
	{
		internal PdfPageRasterImage(Image image) { ImageObject = image; }
		public Image ImageObject { get; }
	}

	public class PdfRasterizer
	{
		public string SerialNumber { get; set; }
		public RasterImageColorSpace ColorSpace { get; set; }

		/// <summary>One blank white image per page fromPdfPageNumber..toPdfPageNumber (1-based, clamped; 0 = last page), sized 1 pixel per point.</summary>
		public PdfPageRasterImage[] RasterizeToImageObjects(string pdfFile, int fromPdfPageNumber, int toPdfPageNumber)
		{
			var list = new List<PdfPageRasterImage>();
			using (PdfDocument doc = PdfReader.Open(pdfFile, PdfDocumentOpenMode.Import))
			{
				int n = doc.PageCount, from = Math.Max(1, fromPdfPageNumber), to = toPdfPageNumber <= 0 || toPdfPageNumber > n ? n : toPdfPageNumber;
				for (int p = from; p <= to; p++)
				{
					PdfPage page = doc.Pages[p - 1];
					double w = page.MediaBox.Width, h = page.MediaBox.Height;
					if (Math.Abs(page.Rotate) % 180 == 90) { double t = w; w = h; h = t; }
					var bmp = new Bitmap(Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
					using (Graphics gr = Graphics.FromImage(bmp)) gr.Clear(Color.White);
					list.Add(new PdfPageRasterImage(bmp));
				}
			}
			return list.ToArray();
		}
	}

	/// <summary>Pages of plain text in the standard Helvetica font (WinAnsi encoding, not embedded), written with PDFsharp's
	/// object layer; positions are from the top left of the page, in points.</summary>
	sealed class PlainPdf
	{
		static readonly short[] Widths = { 278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556,
			556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833,
			722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556,
			556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584 };
		readonly PdfDocument doc = new PdfDocument();
		readonly PdfDictionary font;
		PdfPage page;
		double pageH;
		StringBuilder content;

		internal PlainPdf()
		{
			font = new PdfDictionary(doc);
			font.Elements.SetName("/Type", "/Font"); font.Elements.SetName("/Subtype", "/Type1");
			font.Elements.SetName("/BaseFont", "/Helvetica"); font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
			doc.Internals.AddObject(font);
		}

		internal static double Width(string s, double size)
		{
			double w = 0;
			foreach (char c in s) w += c >= 32 && c <= 126 ? Widths[c - 32] : 556;
			return w * size / 1000;
		}

		internal void NewPage(double width, double height)
		{
			Flush();
			page = doc.AddPage();
			page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
			var fonts = new PdfDictionary();
			fonts.Elements.SetReference("/F1", font);
			page.Resources.Elements["/Font"] = fonts;
			pageH = height;
			content = new StringBuilder();
		}

		internal void Text(double x, double top, double size, string text)
		{
			var sb = new StringBuilder();
			foreach (char c in text)
			{
				int b = Ansi(c);
				if (b == '(' || b == ')' || b == '\\') sb.Append('\\').Append((char)b);
				else if (b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
				else sb.Append((char)b);
			}
			content.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET\n", size, x, pageH - top - size * 0.8, sb);
		}

		internal void Save(string path, string creator)
		{
			Flush();
			doc.Info.Creator = creator;
			doc.Save(path);
			doc.Dispose();
		}

		void Flush()
		{
			if (page == null || content == null) return;
			PdfDictionary c = page.Contents.AppendContent();
			byte[] bytes = Encoding.ASCII.GetBytes(content.ToString());
			if (c.Stream == null) c.CreateStream(bytes); else c.Stream.Value = bytes;
			content = null;
		}

		static int Ansi(char c)
		{
			if (c < 32) return 32;
			if (c < 128 || (c >= 0xA0 && c <= 0xFF)) return c;
			switch (c)
			{
				case '\u20AC': return 0x80; case '\u201A': return 0x82; case '\u201E': return 0x84; case '\u2026': return 0x85;
				case '\u2018': return 0x91; case '\u2019': return 0x92; case '\u201C': return 0x93; case '\u201D': return 0x94;
				case '\u2022': return 0x95; case '\u2013': return 0x96; case '\u2014': return 0x97; case '\u2122': return 0x99;
				default: return '?';
			}
		}
	}
}
