/*
 * Wraps converters for letter files. HiQPdf renders HTML to PDF and rasterises PDF pages to JPEG
 * images, iTextSharp reads the page count, and a Word helper produces PDFs from documents. Each
 * method is static and independent, writes its output to a file path, and returns a count or a
 * path.
 */
using System;
using System.IO;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Linq;
using System.Data.SqlClient;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;

using HiQPdf;


namespace Raldator.LibUtils
{
	/// <summary>
	/// Summary description for PdfConverter.
	/// </summary>
	public class PdfConverter
	{
		// Function to convert HTML to PDF
		public static int ConvertHtmlToPdf(string _sHtml, string _sPdfFile, FenveviaPaperInfo _PI, bool _bMonochrome = false, 
            float _marginLeft = 10f, float _marginTop = 10f, float _marginRight = 5f, float _marginBottom = 10f, float _browserWidth = 738f)
		{

            HtmlToPdf converter = new HtmlToPdf();
            converter.SerialNumber = @"YOUR-HIQPDF-SERIAL-NUMBER";  
            // Monochrome output switches the PDF colour space to grayscale.
            converter.Document.ColorSpace = _bMonochrome ? PdfColorSpace.Grayscale : PdfColorSpace.Rgb;
			// set converter options
			PdfPageOrientation pageOrientation = PdfPageOrientation.Portrait;
            // Page size and orientation both come from the paper info, with the orientation
            // returned through the ref argument.
            converter.Document.PageSize = FenveviaPaperInfo.HiQPageSizeFromPaperInfo(_PI, ref pageOrientation);
            converter.Document.PageOrientation = pageOrientation;
            // Margins arrive in millimetres and are converted to points.
            converter.Document.Margins = new PdfMargins(FenveviaPaperInfo.Mm2Pt(_marginLeft), 
                            FenveviaPaperInfo.Mm2Pt(_marginRight), FenveviaPaperInfo.Mm2Pt(_marginTop), FenveviaPaperInfo.Mm2Pt(_marginBottom));
            converter.Document.ForceFitPageWidth = true;


            // Work out the page width in points
            Single fPageWidthPts = _PI.GetPageRect().Width;
            // Work out ratio from points to mm and with that work out equivelant mm for browser to size the page to
            Single fBrowserWidthMm = _browserWidth / FenveviaPaperInfo.Pt2Mm(fPageWidthPts);
            // The divisor gives browser pixels per millimetre of page width, and the left margin
            // in those pixels is taken off the browser width. For a page 210 mm wide and the
            // default 738, that is about 3.51 per mm, so a 10 mm margin removes about 35 and
            // leaves 702 after truncation.
            converter.BrowserWidth = (int)(_browserWidth - (_marginLeft * fBrowserWidthMm));
            // No delay is added before conversion.
            converter.WaitBeforeConvert = 0;

			// If the template details contain replacement text, apply it here
			string sFrom = Properties.Resources.PdfConvert_Replace_HTML_From;
			// When the replacement resource is not empty, every occurrence of the from text is
			// replaced before rendering.
			if (sFrom.NotEmpty())
			{ _sHtml = _sHtml.Replace(sFrom, Properties.Resources.PdfConvert_Replace_HTML_To); }

            // The base URL lets relative links in the HTML resolve against localhost.
            converter.ConvertHtmlToFile(_sHtml, @"http://localhost/", _sPdfFile);
            // Returns the length of the conversion's PdfRegions array rather than a success flag.
            return converter.ConversionInfo.PdfRegions.Length;
		}

        public static string CreateImageFilesFromPdf(string _sOriginalPdfName, string _sOutputFolder, string _sOutFilePrefix = "",
                    bool _bColour = true, int _ImageDpi = 72)
        {
            FenveviaTracer.Trace("(sOriginalPdfName='{0}', sOutputFolder='{1}', sOutFilePrefix='{2}', bColour={3}, ImageDpi={4})",
                _sOriginalPdfName, _sOutputFolder, _sOutFilePrefix, _bColour, _ImageDpi);

            string sFile1 = "";
            int PageCount = 1;

            PdfReader RdrOriginalPdf = null;
            PdfPageRasterImage[] oPdfPageImages = null;
        
            try
            {
                RdrOriginalPdf = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sOriginalPdfName, true);
                // The reader is used only to count pages, and at most the first two pages are
                // rasterised.
                PageCount = RdrOriginalPdf.NumberOfPages;
                oPdfPageImages = new PdfRasterizer()
                {
                    SerialNumber = @"YOUR-HIQPDF-SERIAL-NUMBER",   
                    ColorSpace = _bColour ? RasterImageColorSpace.Rgb : RasterImageColorSpace.Grayscale
                }.RasterizeToImageObjects(_sOriginalPdfName, 1, Math.Min(2, PageCount));

                if (oPdfPageImages.Length > 0)
                {
                    // Each file name is the source name without its extension, then the prefix,
                    // then 00001.jpg or 00002.jpg, placed in the output folder. The first image's
                    // path is returned, or an empty string when no image was produced.
                    sFile1 = Path.Combine(_sOutputFolder, Path.GetFileNameWithoutExtension(_sOriginalPdfName) + _sOutFilePrefix + "00001.jpg");
                    oPdfPageImages[0].ImageObject.Save(sFile1, ImageFormat.Jpeg);
                }
                    
                if (oPdfPageImages.Length > 1)
                {
                    string sFile2 = Path.Combine(_sOutputFolder, Path.GetFileNameWithoutExtension(_sOriginalPdfName) + _sOutFilePrefix + "00002.jpg");
                    oPdfPageImages[1].ImageObject.Save(sFile2, ImageFormat.Jpeg);
                }
            
            }
            finally
            {
                // Runs even when rasterising throws, closing the reader and disposing each image;
                // the exception still reaches the caller.
                if (RdrOriginalPdf != null) { RdrOriginalPdf.Close(); }
                if (oPdfPageImages != null) { foreach (PdfPageRasterImage oImage in oPdfPageImages) oImage.ImageObject.Dispose(); }
            }

            FenveviaTracer.Trace("() - returns filename='{0}'", sFile1);
            return sFile1;
        }

        public static string ConvertWordToPdf(string _sWordFilename, string _sOutFilename = null)
        {
            FenveviaTracer.Trace("(_sWordFilename='{0}')", _sWordFilename);

            // Without an output name, .pdf is appended to the full Word file name, so report.docx
            // becomes report.docx.pdf.
            string sPdf = _sOutFilename.NotEmpty() ? _sOutFilename : _sWordFilename + @".pdf";

            // The helper's returned path is what gets passed back, so the caller receives the path
            // it reports rather than the one computed above.
            sPdf = FAFramework.Foreign.Word.FAConvertFunctions.toPDF(_sWordFilename, sPdf);

            FenveviaTracer.Trace("() - returns '{0}')", sPdf);

            return sPdf;
        }

    }
}
