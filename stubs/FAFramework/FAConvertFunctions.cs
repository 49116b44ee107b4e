// Plain stand-in for the FAFramework Word converter (a host program driving Word) used by Raldator.LibUtils,
// written from its caller (src/Letters/ZaldevioLibUtils/PdfConvert.cs: PdfConverter.ConvertWordToPdf).
// It reads no Word format: toPDF checks the document exists and writes, with PDFsharp 6.2.4, a one-page A4 PDF naming the
// document (standard Helvetica font, not embedded, so no PDFsharp font resolver is installed), then returns the PDF's path
// (the one given, or the document's path + ".pdf" if none is given).
using System;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FAFramework.Foreign.Word
{
	public static class FAConvertFunctions
	{
		public static string toPDF(string _sWordFile, string _sPdfFile)
		{
			if (string.IsNullOrEmpty(_sWordFile) || !File.Exists(_sWordFile)) throw new FileNotFoundException("Word document not found", _sWordFile);
			string pdf = string.IsNullOrEmpty(_sPdfFile) ? _sWordFile + ".pdf" : _sPdfFile;
			var doc = new PlainPdf();
			doc.NewPage(595, 842);
			doc.Text(72, 72, 12, Path.GetFileName(_sWordFile));
			doc.Text(72, 92, 8, "Converted from Word by the FAFramework stand-in");
			doc.Save(pdf, "FAFramework (stand-in)");
			return pdf;
		}
	}

	/// <summary>Pages of plain text in the standard Helvetica font (WinAnsi encoding, not embedded), written with PDFsharp's
	/// object layer; positions are from the top left of the page, in points.</summary>
	sealed class PlainPdf
	{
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
				else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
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
