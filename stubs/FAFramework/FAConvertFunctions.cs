// Plain stand-in for the FAFramework Word converter (a host program driving Word) used by Raldator.LibUtils,
// written from its caller (src/PdfConvert.cs: PdfConverter.ConvertWordToPdf).
// It reads no Word format: toPDF checks the document exists and writes, with PDFsharp 6.2.4, a one-page blank A4 PDF for it
// (titled with the document's name), then returns the PDF's path (the one given, or the document's path + ".pdf" if none is given).
using System.IO;
using PdfSharp.Pdf;

namespace FAFramework.Foreign.Word
{
	public static class FAConvertFunctions
	{
		public static string toPDF(string _sWordFile, string _sPdfFile)
		{
			if (string.IsNullOrEmpty(_sWordFile) || !File.Exists(_sWordFile)) throw new FileNotFoundException("Word document not found", _sWordFile);
			string pdf = string.IsNullOrEmpty(_sPdfFile) ? _sWordFile + ".pdf" : _sPdfFile;
			var doc = new PdfDocument();
			doc.Info.Title = Path.GetFileName(_sWordFile);
			PdfPage page = doc.AddPage();
			page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
			page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
			doc.Save(pdf);
			return pdf;
		}
	}
}
