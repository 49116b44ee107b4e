using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

using Raldator.LibUtils;
using Raldator.LibUtils.Properties;

namespace Raldator.LibUtils {
	/// <summary>
	/// Static class for reading and writing PDF documents using iTextSharp library.
	/// </summary>
	/// <seealso cref="http://itextsharp.sourceforge.net/samples_itext5.html#chapter07"/>
	/// <seealso cref="LibUtils.Printing.DocxPrintUtils"/>
	/// <seealso cref="LibUtils.Printing.XlsxPrintUtils"/>
	public class PdfPrintUtils {
		/// <summary>Custom improved configurable field for custom extraction space width divisor.</summary>
		public static float CustomExtractionStrategySpaceWidthDivisor;

		/// <summary>Loads the custom extraction strategy space width divisor from the ConfigSettings.</summary>
		public static void LoadCustomExtractionStrategySpaceWidthDivisor() {
			/* Allows (for now) in-field tweaking without a recompile.				 */
			/* Accepted values are in the [1.5 .. 4.0] range.						 */
			try {
				// The divisor range is [1.5 .. 4.0]. A value outside that range is ignored and the
				// current value is kept.
				FenveviaConfigSettings CS = new FenveviaConfigSettings();
				string SDIV = CS["CustomExtractionStrategySpaceWidthDivisor"];

				if (SDIV.NotEmpty()) {
					// float.Parse uses the current culture, and a parse failure falls through to
					// the catch below.
					float FDIV = float.Parse(SDIV);
					if (FDIV >= 1.5 && FDIV <= 4.0) {
						CustomExtractionStrategySpaceWidthDivisor = FDIV;
						FenveviaTracer.Trace("() - loaded value {0}", CustomExtractionStrategySpaceWidthDivisor);
					}
				}	/* if (SDIV not empty) */
			}
			catch {
				// Zero turns the custom strategy off, because ScanTextRectangle uses it only when
				// the divisor is above 0.
				CustomExtractionStrategySpaceWidthDivisor = 0;
			}
		}	//	LoadCustomExtractionStrategySpaceWidthDivisor

		/// <summary>Concatenates the files.</summary>
		/// <param name="_sOutputFile">The s output file.</param>
		/// <param name="_asSourceFiles">The as source files.</param>
		/// <param name="_bSimplex">True if we are simplexing</param>
		/// <returns>Returns number of pages of output file</returns>
		/// <seealso cref="http://itextsharp.sourceforge.net/examples/com/lowagie/examples/directcontent/viacopy/AddPages.java"/>
		/// <seealso cref="http://itextdocs.lowagie.com/api/com/lowagie/toolbox/plugins/Mergepdf.html"/>
		/// <seealso cref="iTextSharp.text.pdf.PdfSmartCopy"/>
		public static int ConcatenateFiles(string _sOutputFile, string[] _asSourceFiles, bool _bSimplex, ref int _Supplements, ref int[] _aStartingSheets) {
			// Every page must match the size of page 1 of the first file. In duplex, each file is
			// padded to an even running page total. _Supplements is added to, not reset, for pages
			// from the second file on.
			FenveviaTracer.Trace("(sOutputFile='{0}', asSourceFiles=[{1}], bSimplex={2})", _sOutputFile, _asSourceFiles.Length, _bSimplex);
			iTextSharp.text.Document document = null;
			iTextSharp.text.pdf.PdfSmartCopy smartCopy = null;
			int nPages = 0;
			FenveviaPaperInfo pi = null;
			Rectangle rcBlank = null;

			List<Int32> list;
			// A non-null array only asks for starting sheets; its contents are discarded. It stays
			// null when none are wanted or when the method throws.
			if (_aStartingSheets.NotNull())
				list = new List<int>();
			else
				list = null;
			_aStartingSheets = null;

			try {
				document = new iTextSharp.text.Document();
				smartCopy = new iTextSharp.text.pdf.PdfSmartCopy(document, new System.IO.FileStream(_sOutputFile, FileMode.Create));
				document.Open();

				/* Concatenate the source files into the output file. */
				for (int iFile = 0; iFile < _asSourceFiles.Length; iFile++) {
					/* Nudges have a leading '*' and a maybe-unrotated paper size that must be adjusted */
					string sSourceFile = _asSourceFiles[iFile][0] == '*' ? _asSourceFiles[iFile].Substring(1) : _asSourceFiles[iFile];
					PdfReader reader = null;
					try {
                        reader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(sSourceFile);

						if (iFile == 0) {
							// Page 1 of the first file sets both the reference size and the size
							// of every padding blank.
							rcBlank = reader.GetPageSizeWithRotation(1);
							pi = new FenveviaPaperInfo(rcBlank);
						}

						//	remember the starting page of each continuation file
						if (list.NotNull())
							if (_asSourceFiles[iFile][0] == '*')
								list.Add(nPages + 1);
						
						// A size mismatch throws FenveviaDifferentPaperException, which the catch
						// below lets through unlogged.
						for (int nPage = 1; nPage <= reader.NumberOfPages; nPage++) {
							FenveviaPaperInfo pi2 = new FenveviaPaperInfo(reader.GetPageSizeWithRotation(nPage));
							
							//	Verify that the page size matches the paper size
							if (!pi2.IsSameSize(pi))
								throw new FenveviaDifferentPaperException(Resources.PdfPrint_Cannot_Append_Attachment_Different_Size);

							PdfImportedPage page = smartCopy.GetImportedPage(reader, nPage);
							// The /Rotate change goes into the reader's page dictionary after
							// import but before AddPage, which is when the copy writes it; a
							// rotation of 0 becomes -90.
							if (!pi2.IsSameOrientation(pi)) {
								PdfDictionary dictionary = reader.GetPageN(nPage);
								dictionary.Put(PdfName.ROTATE, new PdfNumber(page.Rotation - 90));
							}
							smartCopy.AddPage(page);
							nPages++;
							if (iFile > 0)
								_Supplements++;
						}	/* for (nPage) */
						// An odd running total gets a blank so the next file starts on a sheet
						// front. For example, a 3-page first file makes pages 1-4, and the next
						// file starts on page 5.
						if (!_bSimplex && nPages.IsOdd()) {
							smartCopy.AddPage(rcBlank, rcBlank.Rotation);
							nPages++;
							if (iFile > 0)
								_Supplements++;
						}
					}
					catch (Exception e) when (!(e is FenveviaDifferentPaperException)) {
						FenveviaTracer.Error(e);
						throw;
					}
					finally {
						if (reader.NotNull())
							reader.Close();
					}
					FenveviaTracer.Trace("() - appended file '{0}', {1} pages", sSourceFile, reader.NotNull() ? reader.NumberOfPages : 0);
				}
			}
			finally {
				if (smartCopy.NotNull())
					smartCopy.Close();
				if (document.NotNull())
					document.Close();
			}

			// With the duplex padding, each '*' file starts on an odd page. (p + 1) / 2 turns that
			// into a sheet, so pages 1, 5, 9 become sheets 1, 3, 5. Simplex keeps page numbers,
			// since each page is one sheet.
			if (list.NotNull()) {
				//	fix up the starting sheet for duplex printing
				if (!_bSimplex)
					for (int i = 0; i < list.Count; i++)
						list[i] = (list[i] + 1) / 2;

				_aStartingSheets = list.ToArray();
			}

			FenveviaTracer.Trace("() - returns {0} pages, [Supplements={1}]", nPages, _Supplements);
			return nPages;
		}	//	ConcatenateFiles

		/// <summary>Concatenates the files.</summary>
		/// <param name="_sOutputFile">The s output file.</param>
		/// <param name="_asAttachFiles">The files to attach.</param>
		/// <param name="_bSimplex">True if we are simplexing</param>
		/// <returns>Returns number of pages of output file</returns>
		public static int ConcatenateFiles(string _sOutputFile, string[] _asAttachFiles, bool _bSimplex) {
			int nPages = 0;

			// A single file is copied as is, with no size check, rotation or duplex padding.
			if (_asAttachFiles.Length == 1) {
				PdfReader pdfReader1 = null;
				try {
					String FileName = _asAttachFiles[0][0] == '*' ? _asAttachFiles[0].Substring(1) : _asAttachFiles[0];
					Utils.FileForceCopy(FileName, _sOutputFile);
					// The copy is reopened only to count its pages.
					pdfReader1 = new PdfReader(_sOutputFile);
					nPages = pdfReader1.NumberOfPages;
				}
				finally {
					if (pdfReader1.NotNull())
						pdfReader1.Close();
				}
			}
			else {
				int iSuppl = 0;
				// A null starting-sheet array tells the full overload not to collect sheets.
				int[] aStartPg = null;
				nPages = ConcatenateFiles(_sOutputFile, _asAttachFiles, _bSimplex, ref iSuppl, ref aStartPg);
			}

			return nPages;
		}	//	ConcatenateFiles

		/// <summary>
		/// Copies one 1-based page of the input into a new single-page file.
		/// </summary>
		public static string CreateSinglePageFile(string _sOutFileName, FenveviaPaperInfo _outSize, string _sInFileName, int _Page) {
			FenveviaTracer.Trace("(sOutFileName='{0}', outSize={1}, sInFileName='{2}', Page={3}", _sOutFileName, _outSize.ToString(), _sInFileName, _Page);
			PdfReader pdfReader = null;
			PdfCopy pdfWriter = null;
			iTextSharp.text.Document document = null;

			try {
                pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sInFileName);
				FenveviaPaperInfo pi = new FenveviaPaperInfo(pdfReader.GetPageSizeWithRotation(_Page));
				document = new iTextSharp.text.Document(_outSize.GetPageRect());
				pdfWriter = new PdfCopy(document, new System.IO.FileStream(_sOutFileName, FileMode.Create));
				document.Open();
				PdfImportedPage piOutputPage = pdfWriter.GetImportedPage(pdfReader, _Page);
				pdfWriter.AddPage(piOutputPage);
			}
			finally {
				if (pdfWriter.NotNull())
					pdfWriter.Close();
				if (document.NotNull())
					document.Close();
				if (pdfReader.NotNull())
					pdfReader.Close();
			}

			FenveviaTracer.Trace("() - returns filename='{0}'", _sOutFileName);
			return _sOutFileName;
		}	/* CreateSinglePageFile */

		/// <summary>Merges the minimal-size simplex page with its background from a reference PdfReader.</summary>
		/// <param name="_sMergedFileName">Output filename which will contain the merged data page.</param>
		/// <param name="_sInFileName">Input filename containing the actual data page.</param>
		/// <param name="_Page">Physical print page number to merge background.</param>
		/// <param name="_BGI">Background information from a reference PdfReader, or null when just writing print data.</param>
		/// <param name="_bSimplex">True if we are simplexing</param>
		/// <param name="_outPaperSize">Optional output paper size; taken from the input file when null.</param>
		/// <seealso cref="http://itextsharp.sourceforge.net/examples/com/lowagie/examples/directcontent/page/PagesTest.java"/>
		/// <seealso cref="http://itextsharp.sourceforge.net/examples/com/lowagie/examples/directcontent/page/PagesTest2.java"/>
		public static void MergeSinglePageWithBackground(string _sMergedFileName, string _sInFileName, int _Page, FenveviaBackgroundInfo _BGI, bool _bSimplex, FenveviaPaperInfo _outPaperSize = null) {
			PdfReader pdfReader = null;
			PdfReader pdfBackground = null;
			PdfStamper pdfStamper = null;

			FenveviaTracer.Trace("(_sMergedFileName='{0}', _sInFileName='{1}', Page={2}, BGI=[{3}], bSimplex={4}", _sMergedFileName, _sInFileName, _Page, _BGI != null ? _BGI.Name : "none", _bSimplex);
			string SingleTempFile = Utils.GetLocalTempFileName(".pdf");

			try {
				// Without an explicit size, the size is taken from the input file.
				FenveviaPaperInfo outPaperSize = _outPaperSize != null ? _outPaperSize : FenveviaPaperInfo.GetPaperSizeFromPdfFile(_sInFileName);
				CreateSinglePageFile(SingleTempFile, outPaperSize, _sInFileName, _Page);

				if (_BGI.NotNull()) {
					pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(SingleTempFile);
					int nDataPages = pdfReader.NumberOfPages;
					// _Page is the page number in the source file and picks the background, even
					// though the temp file holds only that page. The front background covers the
					// first sheet (page 1 simplex, pages 1-2 duplex) or every page when
					// FrontContinues.
					if (_BGI.FrontContinues || _Page <= (_bSimplex ? 1 : 2)) {
						if (File.Exists(_BGI.BackgroundPdfFileName))
							pdfBackground = new PdfReader(_BGI.BackgroundPdfFileName);
					}
					else {
						if (File.Exists(_BGI.ContinuationPdfFileName))
							pdfBackground = new PdfReader(_BGI.ContinuationPdfFileName);
					}
					// The stamper is created even when no background file exists, so the merged
					// file is still written with the bare data page.
					pdfStamper = new PdfStamper(pdfReader, new FileStream(_sMergedFileName, FileMode.Create));

					if (pdfBackground.NotNull()) {
						FenveviaPaperInfo pi = new FenveviaPaperInfo(pdfReader.GetPageSizeWithRotation(1));
						FenveviaPaperInfo piBackground = new FenveviaPaperInfo(pdfBackground.GetPageSizeWithRotation(1));

						//	Verify that the page size matches the paper size
						if (!piBackground.IsSameSize(pi))
							throw new FenveviaDifferentPaperException(Resources.PdfPrint_Cannot_Apply_Background_Different_Size_Letter);

						PdfImportedPage impPageBackground = null;
						// Odd pages and simplex use background page 1. An even duplex page gets a
						// background only when the background file has a second page.
						if (_Page.IsOdd() || _bSimplex) {
							impPageBackground = pdfStamper.GetImportedPage(pdfBackground, 1);
						}
						else {
							if (pdfBackground.NumberOfPages > 1)
								impPageBackground = pdfStamper.GetImportedPage(pdfBackground, _bSimplex ? 1 : 2);
						}

						if (impPageBackground.NotNull()) {
							// Stamps onto page 1 because the temp file holds only the extracted
							// page.
							StampImportedPage(pdfStamper, impPageBackground, _BGI, piBackground, 1, !piBackground.IsSameOrientation(pi));
						}
					}	/* pdfBackground != null */
				}	/* _BGI != null */
				else {
					// Without background info, the extracted page itself becomes the merged file.
					Utils.FileForceMove(SingleTempFile, _sMergedFileName);
				}

			}	/* try */
			finally {
				// The stamper is closed before the background reader because imported pages are
				// read from it when the stamper writes out.
				if (pdfStamper.NotNull())
					pdfStamper.Close();

				if (pdfReader.NotNull())
					pdfReader.Close();
				if (pdfBackground.NotNull())
					pdfBackground.Close();

				// File.Delete does not throw for a missing file, so this also covers the case
				// where the temp file was already moved.
				File.Delete(SingleTempFile);
			}	/* try..finally */

			FenveviaTracer.Trace("() - return");
		}	/* MergeSinglePageWithBackground */
		
		/// <summary>Open the PDF file as a stream and add the background page to it.</summary>
		/// <param name="_sMergedPdfName">Merged Output file name with print data and background.</param>
		/// <param name="_sOriginalPdfName">Simple print file name.</param>
		/// <param name="_BGI">Background data.</param>
		/// <returns>Returns the number of extra pages added to the merged PDF (simplex 4-up backward compatibility)</returns>
        public static int MergeFileWithBackground(string _sMergedPdfName, string _sOriginalPdfName, FenveviaBackgroundInfo _BGI, bool _bSimplex, int _Supplements = 0) {
			// _BGI is dereferenced here, so it must not be null.
			FenveviaTracer.Trace("(sMergedPdfName='{0}', sOriginalPdfName='{1}', BGI=[{2}], bSimplex={3}, Supplements={4})", _sMergedPdfName, _sOriginalPdfName, _BGI.Name, _bSimplex, _Supplements);
			int nExtraPages = 0;
			PdfReader pdfReader = null;

			try {
                pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sOriginalPdfName);
				// MergeWithBackground closes its stamper but not the reader, which is closed here.
				nExtraPages = MergeWithBackground(_sMergedPdfName, pdfReader, _BGI, _bSimplex, _Supplements);
			}
			finally {
				if (pdfReader.NotNull())
					pdfReader.Close();
			}

			// sanity checks for print batches
			if (_sMergedPdfName.NotEmpty()) {
				FileInfo fileInfo = new FileInfo(_sMergedPdfName);
				// An empty or missing merged file is only logged; nothing is thrown.
				if (!fileInfo.Exists || fileInfo.Length == 0)
					FenveviaTracer.Error("() - The merged file '{0}' was empty", _sMergedPdfName);
			}

			FenveviaTracer.Trace("() - returns {0} extra pages", nExtraPages);
			return nExtraPages;
        }	//	MergeFileWithBackground

		/// <summary>Merges the background with the existing PdfReader.</summary>
		/// <param name="_sMergedPdfName">Merged Output file name with print data and background.</param>
		/// <param name="_pdfReader">PdfReader containing the data portion of the file.</param>
		/// <param name="_BGI">Background data.</param>
		/// <returns>Returns the number of extra pages added to the merged PDF (simplex 4-up backward compatibility)</returns>
        public static int MergeWithBackground(string _sMergedPdfName, PdfReader _pdfReader, FenveviaBackgroundInfo _BGI, bool _bSimplex, int _Supplements = 0) {
			FenveviaTracer.Trace("(sMergedPdfName='{0}', BGI=[{1}], _bSimplex={2}, Supplements={3})", _sMergedPdfName, _BGI.Name, _bSimplex, _Supplements);

			int nExtraPages = 0;
			PdfReader pdfBackground = null;		// background any given page				
			// pdfContinuation is loaded only when FrontContinues is false and there are data pages
			// beyond the first sheet.
			PdfReader pdfContinuation = null;   // background pages 3+ for 2-up or 5+ for 4-up (simplex) (duplex)
			PdfStamper pdfStamper = null;

			try {
				FenveviaPaperInfo pi = new FenveviaPaperInfo(_pdfReader.GetPageSizeWithRotation(1));
				int nDataPages = _pdfReader.NumberOfPages; 

				//	read the background page if it exists...
				if (File.Exists(_BGI.BackgroundPdfFileName)) {
					pdfBackground = new PdfReader(_BGI.BackgroundPdfFileName);
					FenveviaPaperInfo piBack = new FenveviaPaperInfo(pdfBackground.GetPageSizeWithRotation(1));

					//	Verify that the page size matches the paper size
					if (!piBack.IsSameSize(pi))
						throw new FenveviaDifferentPaperException(Resources.PdfPrint_Cannot_Apply_Background_Different_Size);
				}

				//	read the continuation sheet, if any, for pages > (bSimplex?1:2) is there is one and this background has it
				if (!_BGI.FrontContinues)
					if ((nDataPages > (_bSimplex ? 1 : 2)) && File.Exists(_BGI.ContinuationPdfFileName)) {
						pdfContinuation = new PdfReader(_BGI.ContinuationPdfFileName);
						FenveviaPaperInfo pi2 = new FenveviaPaperInfo(pdfContinuation.GetPageSizeWithRotation(1));
						if (!pi2.IsSameSize(pi))
							throw new FenveviaDifferentPaperException(Resources.PdfPrint_Cannot_Apply_Background_Continuation_Different_Size);
					}
				
				// The stamper is built over the caller's reader, and the caller remains
				// responsible for closing it.
				pdfStamper = new PdfStamper(_pdfReader, new FileStream(_sMergedPdfName, FileMode.Create));
				int nPg = 1;
				PdfReader pdfToUse = pdfBackground;
				FenveviaPaperInfo piBackground = null;

				// After the first sheet, pdfToUse switches to the continuation and never switches
				// back. The last _Supplements pages get no background: 7 pages with 3 supplements
				// leave pages 5-7 bare. Once null, pdfToUse stays null, so any _Supplements above
				// 0 also skips the extra back page below.
				for (; nPg <= nDataPages; nPg++) {

					//	determine if we need to swap in the continuation sheet
					if (!_BGI.FrontContinues)
						if (nPg > (_bSimplex ? 1 : 2))
							pdfToUse = pdfContinuation;

					// apply continuation page only while we have them
					if (nPg > nDataPages - _Supplements)
						pdfToUse = null;

					if (pdfToUse.NotNull()) {
						piBackground = new FenveviaPaperInfo(pdfToUse.GetPageSizeWithRotation(1));

						int PageNum =1;
						// Even duplex pages take background page 2; a background without exactly
						// two pages leaves them bare.
						if (!_bSimplex && nPg.IsEven()) {
							if (pdfToUse.NumberOfPages != 2)
								continue;
							PageNum = 2;
						}

						PdfImportedPage impPageBackground = pdfStamper.GetImportedPage(pdfToUse, PageNum);
						FenveviaPaperInfo piData = new FenveviaPaperInfo(_pdfReader.GetPageSizeWithRotation(nPg));

						if (impPageBackground.NotNull()) {
							StampImportedPage(pdfStamper, impPageBackground, _BGI, piBackground, nPg, !piBackground.IsSameOrientation(piData));
						}
					}	//	if (pdfToUse != null)
				}   //  for (nPg)

				// Fix each duplex 4-up for each printed sheet, simple system
				if (_BGI.PrintAllPages && !_bSimplex && pdfToUse.NotNull() && pdfToUse.NumberOfPages == 2 && _pdfReader.NumberOfPages.IsOdd()) {
					//	we have an odd page not printed, but it should be. so add the back page of extra sheet for backward compatibility
					int idx = _pdfReader.NumberOfPages + 1;
					// An odd page count gets a page inserted after the last, sized like page 1,
					// with background page 2 on it. For example, 5 data pages gain a page 6,
					// counted as one extra page.
					pdfStamper.InsertPage(idx, _pdfReader.GetPageSizeWithRotation(1));
					PdfImportedPage impPageBackground = pdfStamper.GetImportedPage(pdfToUse, 2);

					if (impPageBackground.NotNull())
						StampImportedPage(pdfStamper, impPageBackground, _BGI, piBackground, idx, !piBackground.IsSameOrientation(pi));

					nExtraPages++;
				}
			}
			finally {
				// Closed before the background readers, which must stay open until the stamper has
				// written the imported pages.
				if (pdfStamper.NotNull())
					pdfStamper.Close();

				if (pdfBackground.NotNull())
					pdfBackground.Close();

				if (pdfContinuation.NotNull())
					pdfContinuation.Close();
			}


			FenveviaTracer.Trace("() - returns {0} extra pages", nExtraPages);
			return nExtraPages;
		}	//	MergeWithBackground

		private static void StampImportedPage(PdfStamper _pdfStamper, PdfImportedPage _impPage, FenveviaBackgroundInfo _BGI, FenveviaPaperInfo _piBackground, int _pageNum, bool _bRotate) {
			if (_impPage.NotNull()) {
				Rectangle rcPageDims = _piBackground.GetPageRect();
				Rectangle rcActualDims = _piBackground.GetActualRect();

				//	determine any adjustments within the background page
				float origX = (rcPageDims.Width - rcActualDims.Width) / 2;
				float origY = (rcPageDims.Height - rcActualDims.Height) / 2;

				// ApplyOnTop draws over the data; otherwise the background goes underneath it.
				PdfContentByte cb = _BGI.ApplyOnTop ? _pdfStamper.GetOverContent(_pageNum) : _pdfStamper.GetUnderContent(_pageNum);
				if (cb.NotNull()) {
					if (_bRotate) {
						// Matrix (0, 1, -1, 0) turns the page 90 degrees counterclockwise, mapping
						// (x, y) to (tx - y, ty + x); adding the page height as tx brings it back
						// onto the page.
						cb.AddTemplate(_impPage, 0, 1, -1, 0, _impPage.Height - origX, origY);
					}
					else {
						cb.AddTemplate(_impPage, 1, 0, 0, 1, origX, origY);
					}
				}
			}
		}	//	StampImportedPage

		/// <summary>Make a face-to-back print file from an input full-size portrait file.</summary>
		/// <param name="_sInPdfFileName">Input Pdf File Name</param>
		/// <param name="_sOutPdfFileName">Output Pdf File Name</param>
		/// <returns>Returns total pages, which is the sum of number of input pages + 1 per leaf.</returns>
		public static int DulpexifyFile(string _sOutPdfFileName, string _sInPdfFileName) {
			// Every input page is followed by a blank the size of page 1, so 3 input pages give 6
			// output pages.
			FenveviaTracer.Trace("(_sOutPdfFileName='{0}', _sInPdfFileName='{1}')", _sOutPdfFileName, _sInPdfFileName);
			iTextSharp.text.Document document = null;
			PdfSmartCopy smartCopy = null;
			PdfReader pdfReader = null;
			int nPages = 0;

			try {
				Rectangle rcBlank = null;
				document = new iTextSharp.text.Document();
				smartCopy = new iTextSharp.text.pdf.PdfSmartCopy(document, new System.IO.FileStream(_sOutPdfFileName, FileMode.Create));
				document.Open();

				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sInPdfFileName);
				rcBlank = pdfReader.GetPageSizeWithRotation(1);

				/* Duplexify the file for printers without duplex capability. */
				for (int nPage = 1; nPage <= pdfReader.NumberOfPages; nPage++) {
					PdfImportedPage page = smartCopy.GetImportedPage(pdfReader, nPage);
					smartCopy.AddPage(page);
					smartCopy.AddPage(rcBlank, rcBlank.Rotation);
					nPages += 2;
				}
			}
			finally {
				if (pdfReader.NotNull())
					pdfReader.Close();
				if (smartCopy.NotNull())
					smartCopy.Close();
				if (document.NotNull())
					document.Close();
			}

			FenveviaTracer.Trace("() - returns {0} pages", nPages);
			return nPages;
		}   //  DuplexifyFile


		/// <summary>Swap pages in an input file for use by 2-up printers.</summary>
		/// <param name="_sInPdfFileName">Input Pdf File Name</param>
		/// <param name="_sOutPdfFileName">Output Pdf File Name</param>
		/// <returns>Returns the same number of pages, rounded up to next even number of pages.</returns>
		public static int SwapPages(string _sOutPdfFileName, string _sInPdfFileName) {
			// Output order is 2, 1, 4, 3, and so on. A last unpaired page is preceded by a blank,
			// so 5 pages give 2, 1, 4, 3, blank, 5 and a return value of 6.
			FenveviaTracer.Trace("(_sOutPdfFileName='{0}', _sInPdfFileName='{1}')", _sOutPdfFileName, _sInPdfFileName);
			iTextSharp.text.Document document = null;
			PdfSmartCopy smartCopy = null;
			PdfReader pdfReader = null;
			int nPages = 0;

			try {
				Rectangle rcBlank = null;
				document = new iTextSharp.text.Document();
				smartCopy = new iTextSharp.text.pdf.PdfSmartCopy(document, new System.IO.FileStream(_sOutPdfFileName, FileMode.Create));
				document.Open();

				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sInPdfFileName);
				rcBlank = pdfReader.GetPageSizeWithRotation(1);
				nPages = pdfReader.NumberOfPages;

				for (int nPage = 1; nPage <= pdfReader.NumberOfPages; nPage += 2) {
					if (nPage >= pdfReader.NumberOfPages) {
						smartCopy.AddPage(rcBlank, rcBlank.Rotation);
						nPages++;
					}
					else {
						smartCopy.AddPage(smartCopy.GetImportedPage(pdfReader, nPage + 1));
					}
					smartCopy.AddPage(smartCopy.GetImportedPage(pdfReader, nPage));
				}
			}
			finally {
				if (pdfReader.NotNull())
					pdfReader.Close();
				if (smartCopy.NotNull())
					smartCopy.Close();
				if (document.NotNull())
					document.Close();
			}

			FenveviaTracer.Trace("() - returns {0} pages", nPages);
			return nPages;
		}	//	SwapPages

		/// <summary>Make a face-to-back print file from an input full-size portrait file.</summary>
		/// <param name="_sInPdfFileName">Input Pdf File Name</param>
		/// <param name="_sOutPdfFileName">Output Pdf File Name</param>
		/// <param name="_MultiPrint">Use 2 up or 4 up?</param>
		/// <param name="_bDrawCropMarks">True to draw crop marks around each copy.</param>
		/// <returns>Returns the number of physical output pages.</returns>
		/// <seealso cref="http://itextsharp.sourceforge.net/examples/com/lowagie/examples/directcontent/page/PagesTest2.java"/>
		public static int MakeMultiPrintFile(string _sOutPdfFileName, string _sInPdfFileName, FenveviaMultiPrintType _MultiPrint, bool _bDrawCropMarks) {
			FenveviaTracer.Trace("(_sOutPdfFileName='{0}', _sInPdfFileName='{1}', _MultiPrint={2}, bDrawCropMarks={3})", _sOutPdfFileName, _sInPdfFileName, _MultiPrint, _bDrawCropMarks);

			PdfReader pdfReader = null;
			System.IO.FileStream fs = null;
			iTextSharp.text.Document document = null;
			iTextSharp.text.pdf.PdfWriter writer = null;
			int NumInputPages = 0;

			try {
				//	step 1: read input PDF and create output Doc
                pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sInPdfFileName);
				FenveviaPaperInfo pi = new FenveviaPaperInfo(pdfReader.GetPageSizeWithRotation(1));

				fs = new FileStream(_sOutPdfFileName, FileMode.Create);
				document = new iTextSharp.text.Document(pi.GetMultiPrintPageRect(_MultiPrint));
				writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, fs);
				document.Open();

				//	step 2.0: compute the page layout
				int NumCopies = _MultiPrint == FenveviaMultiPrintType.FourUp ? 4 : 2;
				// Rounds up to a multiple of 2 * NumCopies with a mask, which works because 4 and
				// 8 are powers of two. For 10 pages 4-up: (10 + 7) & ~7 = 16.
				int NumTotalPages = (pdfReader.NumberOfPages + (2 * NumCopies) - 1) & ~((2 * NumCopies) - 1);
				// Despite the name, this is the number of output pages and is what the method
				// returns.
				NumInputPages = NumTotalPages / NumCopies;
				int nDestPg;
				int[] aFront = null;
				int[] aBack = null;

				if (NumCopies == 4) {
					aFront = new int[] { 0, 1, 2, 3 };
					// Back sides swap the left and right columns so each copy lands behind its
					// front once the sheet is turned.
					aBack = new int[] { 1, 0, 3, 2 };
				}
				else if (NumCopies == 2) {
					aFront = new int[] { 0, 1 };
					aBack = new int[] { 1, 0 };
				}

				//	step 2.1: Create a page, add all pages, print the Doc
				for (int nPg = 0; nPg < NumInputPages; nPg++) {		// physical pages
					document.NewPage();

					for (int copy = 0; copy < NumCopies; copy++) {
						Rectangle rect = pi.GetPageRect();
						// Odd slots go in the right column; in 4-up, slots 0 and 1 form the top
						// row.
						float xOffset = copy.IsOdd() ? rect.Right : 0;
						float yOffset = NumCopies == 4 && (copy & 0x2)==0 ? rect.Top: 0;

						//	physical pages will have different adjacents depending on odd/even
						nDestPg = (nPg.IsEven() ? aFront[copy] : aBack[copy]) * NumInputPages + nPg;

						// Slots past the real last page, left over from rounding up, stay empty.
						if (nDestPg < pdfReader.NumberOfPages) {
							PdfImportedPage page = writer.GetImportedPage(pdfReader, nDestPg + 1);
							writer.DirectContent.AddTemplate(page, 1f, 0, 0, 1, xOffset, yOffset);
							if (_bDrawCropMarks) {
								FenveviaPaperInfo piCrop = pi.GetMultiPrintCropSize();
								ApplyCropMarks(writer.DirectContent, rect, piCrop.GetPageRect(), xOffset, yOffset);
							}
						}
					}
				}	//	step 2

			}	/* try */

			finally {
				if (document.NotNull() && document.IsOpen())
					document.Close();
				if (writer.NotNull())
					writer.Close();
				if (fs.NotNull())
					fs.Close();
				if (pdfReader.NotNull())
					pdfReader.Close();
			} /* finally */

			FenveviaTracer.Trace("() - returns {0} pages", NumInputPages);
			return NumInputPages;
		}   //  MakeMultiPrintFile

		/// <summary>Separate a 2-up or 4-up print file into two or four pages, suitable for
		/// printing on card stock. Additionally, the _bSimplexInput flag controls inserting 
		/// a blank page between each page for when the next input page will be imaged on the
		/// back side of the previous page. The _bSwapPages flag lets us correct printing data
		/// that has not been previously swapped.
		/// </summary>
		/// <param name="_sOutPdfFileName">Output Pdf</param>
		/// <param name="_sInPdfFileName">Input Pdf</param>
		/// <param name="_MultiPrint">One of 2-up or 4-up</param>
		/// <param name="_bSimplexInput">True if  input PDF is simplex only</param>
		/// <param name="_bSwapPages">True if we need to swap fronts and backs (2-up only because 4-up cant be undone)</param>
		/// <param name="_nudgeX">Optional nudge amount in X (mm) for variances in input printer physical/logical hardware addressability</param>
		/// <param name="_nudgeY">Optional nudge amount in Y (mm) for variances in input printer physical/logical hardware addressability</param>
		/// <returns>Count of pages of resulting file.</returns>
		public static int SeparateMultiPrintFile(string _sOutPdfFileName, string _sInPdfFileName, FenveviaMultiPrintType _MultiPrint, bool _bSimplexInput, bool _bSwapPages, float _nudgeX = 0, float _nudgeY = 0) {
			FenveviaTracer.Trace("(_sOutPdfFileName='{0}', _sInPdfFileName='{1}', _MultiPrint={2}, _bSimplexInput{3}, _SwapPages={4})", _sOutPdfFileName, _sInPdfFileName, _MultiPrint, _bSimplexInput, _bSwapPages);

			PdfReader pdfReader = null;
			System.IO.FileStream fs = null;
			iTextSharp.text.Document document = null;
			PdfWriter writer = null;
			int nPages = 0;

			//	if simplex printing, we cannot know how to guess the extra pages up front, so let's disable _bSwapPages
			if (_bSimplexInput)
				_bSwapPages = false;

			//  convert the user nudge amount
			_nudgeX = FenveviaPaperInfo.Mm2Pt(_nudgeX);
			// Nudges are given in mm and converted to points before being applied to the offsets.
			_nudgeY = FenveviaPaperInfo.Mm2Pt(_nudgeY);

			try {
				// step 1: read input PDF, compute output size, and create output Doc.
                pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sInPdfFileName);
				FenveviaPaperInfo mpi = FenveviaPaperInfo.GetMultiPrintSeparatedPageRect(pdfReader, _MultiPrint);

				Rectangle rcPage = mpi.GetPageRect();
				fs = new FileStream(_sOutPdfFileName, FileMode.Create);
				document = new iTextSharp.text.Document(rcPage);
				writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, fs);
				document.Open();

				// step 2.1: Create one page, add all pages, print the Doc.
				PdfImportedPage page = null;
				int NumCopies = _MultiPrint == FenveviaMultiPrintType.FourUp ? 4 : 2;
				int NumPages = pdfReader.NumberOfPages * NumCopies;
				nPages = NumPages;
				for (int i = 0; i < NumPages; i++) {
					document.NewPage();
					// The column is the parity of i XOR (i / n), for n input pages, so each pass
					// flips it. With n = 2, i = 0..3 takes left, right, right, left.
					float xOffset = ((i ^ (i / pdfReader.NumberOfPages)).IsOdd()) ? rcPage.Width : 0;
					// In 4-up, the first 2n output pages take the top row and the rest take the
					// bottom row.
					float yOffset = (NumCopies == 4 && i / (pdfReader.NumberOfPages * 2) == 0) ? rcPage.Height : 0;

					// xOffsetchk2 is the opposite column and is used when swapping, because the
					// partner page sits mirrored.
					float xOffsetchk2 = (xOffset == 0) ? rcPage.Width : 0;
					// A left-column copy ends up shifted by -nudge and a right-column copy by
					// +nudge, so the two columns move in mirror.
					xOffset += (xOffset == 0) ? _nudgeX : -_nudgeX;
					yOffset += (yOffset == 0) ? _nudgeY : -_nudgeY;
					xOffsetchk2 += (xOffsetchk2 == 0) ? _nudgeX : -_nudgeX;

					// Swapping maps 0 and 1 to 1 and 0. An index pushed outside the input draws
					// nothing for this output page.
					int SepPg = i % pdfReader.NumberOfPages;
					if (_bSwapPages)
						SepPg += i.IsEven() ? 1 : -1;
					if (SepPg >= 0 && SepPg < pdfReader.NumberOfPages) {
						page = writer.GetImportedPage(pdfReader, SepPg + 1);
						
						//	shift the imported page so that the wanted copy lands on the output page
						writer.DirectContent.AddTemplate(page, 1f, 0, 0, 1, _bSwapPages ? -xOffsetchk2 : -xOffset, -yOffset);
					}

					//	if we are duplex simplex printing, insert a blank after every odd page just printed
					if (_bSimplexInput) {
						document.NewPage();
						// iTextSharp drops a page with no content, so a space is written to keep
						// the blank page.
						document.Add(new Paragraph(" "));
						nPages++;
					}
				}
			}
			finally {
				if (document.NotNull() && document.IsOpen())
					document.Close();
				if (writer.NotNull())
					writer.Close();
				if (fs.NotNull())
					fs.Close();
				if (pdfReader.NotNull())
					pdfReader.Close();
			}

			FenveviaTracer.Trace("() - returns {0} pages", nPages);
			return nPages;
		}   //  SeparateMultiPrintFile

		/// <summary>Add cropmarks to all pages of an input file.</summary>
		/// <param name="_sOutPdfFileName">Output Pdf File Name</param>
		/// <param name="_sInPdfFileName">Input Pdf File Name</param>
		/// <example>Only works on Java, not on .NET: http://itextsharp.sourceforge.net/examples/com/lowagie/examples/objects/ImageTag.java</example>
		public static void DrawCropMarks(string _sOutPdfFileName, string _sInPdfFileName) {
			// All pages get the crop marks of page 1's size, drawn over the content.
			FenveviaTracer.Trace("(_sOutPdfFileName='{0}', _sInPdfFileName='{1}')", _sOutPdfFileName, _sInPdfFileName);
			PdfReader pdfReader = null;
			System.IO.FileStream fs = null;
			PdfStamper pdfStamper = null;

			try {
                pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sInPdfFileName);
				FenveviaPaperInfo pi = new FenveviaPaperInfo(pdfReader.GetPageSizeWithRotation(1));
				Rectangle rcPaper = pi.GetPageRect();

				fs = new System.IO.FileStream(_sOutPdfFileName, FileMode.Create);
				pdfStamper = new PdfStamper(pdfReader, fs);

				for (int nPg = 1; nPg <= pdfReader.NumberOfPages; nPg++) {
					FenveviaPaperInfo piCrop = pi.GetMultiPrintCropSize();
					ApplyCropMarks(pdfStamper.GetOverContent(nPg), rcPaper, piCrop.GetPageRect(), 0, 0);
				}
			}
			catch (Exception e) {
				FenveviaTracer.Error(e);
				throw;
			}
			finally {
				if (pdfStamper.NotNull())
					pdfStamper.Close();
				if (fs.NotNull())
					fs.Close();
				if (pdfReader.NotNull())
					pdfReader.Close();
			}

			FenveviaTracer.Trace("() - return");
		} //  DrawCropMarks

		/// <summary>Draws the crop marks using a black-and-white cross.</summary>
		/// <param name="_CB">The cb.</param>
		/// <param name="_rcInput">The rc input.</param>
		/// <param name="_rcCrop">The Crop rectangle, which is smaller than the page rectangle.</param>
		private static void ApplyCropMarks(PdfContentByte _CB, Rectangle _rcInput, Rectangle _rcCrop, float _offsetX, float _offsetY) {
			float deltaX = (_rcInput.Width - _rcCrop.Width) / 2;
			float deltaY = (_rcInput.Height - _rcCrop.Height) / 2;
			// Crosses sit at the corners of the crop area, centred on the input rectangle. Each
			// arm is the larger margin, at least 8 pt. A 595x842 page with a 555x802 crop gives
			// deltas of 20 and arms of 20.
			float len = Math.Max(deltaX, Math.Max(deltaY, 8f));

			// Draw 4 crop marks each at least 8 pt. long
			DrawCross(_CB, _offsetX + _rcInput.Left + deltaX, _offsetY + _rcInput.Bottom + deltaY, len);
			DrawCross(_CB, _offsetX + _rcInput.Right - deltaX, _offsetY + _rcInput.Bottom + deltaY, len);
			DrawCross(_CB, _offsetX + _rcInput.Left + deltaX, _offsetY + _rcInput.Top - deltaY, len);
			DrawCross(_CB, _offsetX + _rcInput.Right - deltaX, _offsetY + _rcInput.Top  - deltaY, len);
		}   //  ApplyCropMarks

		private static void DrawCross(PdfContentByte _CB, float _offsetX, float _offsetY, float _len) {
			_CB.SetColorStroke(BaseColor.BLACK);
			// A black cross, then a white one shifted 1 pt left and up, keeps the mark visible on
			// light and dark backgrounds.
			for (int pen = 0; pen < 2; pen++) {
				// Set a vertical and horizontal line.
				_CB.MoveTo(_offsetX - _len, _offsetY);
				_CB.LineTo(_offsetX + _len, _offsetY);
				_CB.Stroke();
				_CB.MoveTo(_offsetX, _offsetY - _len);
				_CB.LineTo(_offsetX, _offsetY + _len);
				_CB.Stroke();

				// Change color to contrast to a rarely-occurring background.
				_CB.SetColorStroke(BaseColor.WHITE);

				// Slightly offset the white line
				_offsetX --;
				_offsetY ++;
			}
		}	//	DrawCross

		/// <summary>Determines whether a given string appears on a requested page num of the PDF reader.</summary>
		/// <param name="_sSearchFor">The search-for string literal</param>
		/// <param name="_pdfReader">The PdfReader to search within</param>
		/// <param name="_PageNum">The physical page number within the data page.</param>
		/// <param name="_rcScan">The rectangle to search within.</param>
		/// <returns>True if the string appears in the extracted text inside the rectangle.</returns>
		public static bool FindInPage(string _sSearchFor, PdfReader _pdfReader, int _PageNum, System.Drawing.Rectangle _rcScan) {
			FenveviaTracer.Trace("(sSearchFor='{0}', PageNum={1}, rcScan={2})", _sSearchFor, _PageNum, _rcScan);
			bool bFound = false;

			// An empty search string or empty rectangle returns false without reading the page.
			if (_sSearchFor.NotEmpty() && !_rcScan.IsEmpty) {
				// Grows the area by 1 on each side to catch glyphs on the edge, so (10, 20, 50, 5)
				// becomes (9, 19, 52, 7). The caller's rectangle is a struct copy and is
				// unchanged.
				_rcScan.X -= 1;
				_rcScan.Y -= 1;
				_rcScan.Width += 2;
				_rcScan.Height += 2;
				String source = ScanTextRectangle(_pdfReader, _PageNum, _rcScan);
				source = CleanExtractedString(source);
				// Only the extracted text is cleaned, so _sSearchFor must already match the
				// cleaned form.
				if (source.Has(_sSearchFor))
					bFound = true;
			}

			FenveviaTracer.Trace("() - returns {0}", bFound);
			return bFound;
		}	//	FindInPage

		/// <summary>Converts the rectangle to a global page frame, and extracts the text within.</summary>
		/// <param name="_pdfReader">Open PdfReader</param>
		/// <param name="_rcScan">Rectangular frame to look within</param>
		/// <param name="_PageNum">Which page to look within: 1-based.</param>
		/// <param name="_bSimple">True to extract simple text.</param>
		/// <returns>Located string or empty string if not found.</returns>
		/// <seealso cref="http://stackoverflow.com/questions/5053695/itextsharp-how-to-getting-the-text-at-a-known-location-in-a-pdf-file"/>
		/// <example>http://stackoverflow.com/questions/2573682/check-whether-text-is-under-a-particular-coordinate-in-itextsharp</example>
		/// <remarks>http://sourceforge.net/mailarchive/forum.php?forum=itext-questions&amp;max_rows=25&amp;style=ultimate&amp;viewmonth=201002</remarks>
		public static string ScanTextRectangle(PdfReader _pdfReader, int _PageNum, System.Drawing.Rectangle _rcScan, bool _bSimple = false) {
			FenveviaTracer.Trace("(_PageNum={0}, _rcScan={1}, _bSimple={2})", _PageNum, _rcScan.ToString(), _bSimple);
			string msgScan = "";

			iTextSharp.text.Rectangle rectPg = _pdfReader.GetPageSizeWithRotation(_PageNum);
			FenveviaPaperInfo pi = new FenveviaPaperInfo(rectPg);

			// The scan rectangle is top-referenced mm. It becomes bottom-referenced points, then
			// is offset by the actual area's origin.
			iTextSharp.text.Rectangle rectFrame = FenveviaPaperInfo.TopRefMmToBottomRefPts(_rcScan, pi);

			float fLeft = pi.GetActualRect().Left;
			float fBottom = pi.GetActualRect().Bottom;

			FenveviaPaperInfo.OffsetRect(ref rectFrame, fLeft, fBottom);

			// only take text within rectangle region specified by caller...
			RegionTextRenderFilter strategyFilter = new RegionTextRenderFilter(rectFrame);
			ITextExtractionStrategy strategy = _bSimple ? (ITextExtractionStrategy)new SimpleTextExtractionStrategy() : new LocationTextExtractionStrategy();
			// The custom word-gap rule replaces the location strategy only when a divisor above 0
			// was loaded and simple text is not requested.
			if (CustomExtractionStrategySpaceWidthDivisor > 0 && !_bSimple)
				strategy= new OurLocationTextExtractionStrategy();
			ITextExtractionStrategy strategyFilteredText = new FilteredTextRenderListener(strategy, strategyFilter);

			msgScan = PdfTextExtractor.GetTextFromPage(_pdfReader, _PageNum, strategyFilteredText).Trim();
			FenveviaTracer.Trace("() - returns '{0}'", msgScan);
			return msgScan;
		} //  ScanTextRectangle

		/// <summary>Cleans the extracted text to remove any non-alphanumeric characters before use.</summary>
		/// <param name="_sOrig">The extracted string.</param>
		/// <returns>Cleaned string.</returns>
		public static string CleanExtractedAddressString(string _sOrig) {
			StringBuilder sb = new StringBuilder();

			if (_sOrig.NotEmpty()) {
				for (int i = 0; i < _sOrig.Length; i++) {
					if (_sOrig[i] == '\0')
						continue;
					// NULs are dropped and newlines kept. Any other character that is not a
					// letter, digit or punctuation becomes a space, so the length shrinks only by
					// the NULs.
					if ((_sOrig[i] == '\u00A0') || (!Char.IsLetterOrDigit(_sOrig[i]) && !Char.IsPunctuation(_sOrig[i]) && _sOrig[i] != '\n')) {
						sb.Append(' ');
					}
					else {
						sb.Append(_sOrig[i]);
					}
				}
			}
			return sb.ToString();
		}	//	CleanExtractedAddressString

		/// <summary>Cleans the extracted text to remove any non-alphanumeric chars before use.</summary>
		/// <param name="_sOrig">The extracted string.</param>
		/// <returns>Cleaned string.</returns>
		public static string CleanExtractedString(string _sOrig, bool _bAllowNewLine = false) {
			StringBuilder sb = new StringBuilder();
			if (_sOrig.NotEmpty()) {
				for (int i = 0; i < _sOrig.Length; i++) {
					if (_sOrig[i] == '\0')
						continue;
					// Same mapping as the address version, but a newline survives only when
					// _bAllowNewLine is true.
					if (Char.IsLetterOrDigit(_sOrig[i]) || Char.IsPunctuation(_sOrig[i]) || (_bAllowNewLine && _sOrig[i] == '\n')) {
						sb.Append(_sOrig[i]);
						continue;
					}
					sb.Append(' ');
				}
			}
			return sb.ToString();
		}	//	CleanExtractedString

		/// <summary>Creates the header sheet with the given batch parameters.</summary>
		/// <param name="_sFileName">Name of header file to create.</param>
		/// <param name="_sBatchName">The batch name has a 15-length maximum</param>
		/// <param name="_Items">How many forms are in the batch.</param>
		/// <param name="_Pages">How many image pages have been imported.</param>
		/// <param name="_dtRelease">Date batch was released.</param>
		/// <param name="_bReprint">If true, mark the reprint box as '*'.</param>
		/// <param name="_bSimplex">True to simplex-ize the output file</param>
		/// <param name="_PI">Paper size to use for the output file.</param>
		public static void CreateHeaderSheet(string _sFileName, string _sBatchName, int _Items, int _Pages, System.DateTime _dtRelease, bool _bReprint, bool _bSimplex, FenveviaPaperInfo _PI) {
			FenveviaTracer.Trace("(sFileName='{0}', _Items={1}, _bReprint={2}, _bSimplex={3}, _PI={4})", _sFileName, _Items, _bReprint, _bSimplex, _PI);
			PdfReader pdfReader = null;
			PdfStamper pdfStamper = null;

			try {
				// read the template PDF, and add in the print data
				pdfReader = new PdfReader(ProductSettings.TemplatesFolder + @"\LeadSheet.pdf");
				FileStream fileStream = new FileStream(_sFileName, FileMode.Create);
				pdfStamper = new PdfStamper(pdfReader, fileStream);

				// add same data page to page 1 and 2
				int pgNum = 1;
				// Simplex writes one page; duplex writes the same data on both sides.
				for (; pgNum <= (_bSimplex ? 1 : 2); pgNum++) {
					PdfImportedPage impPage = pdfStamper.GetImportedPage(pdfReader, 1);

					//	the template has a single page, so insert the second page for duplex output
					if (pgNum == 2)
						pdfStamper.InsertPage(pgNum, pdfReader.GetPageSizeWithRotation(1));

					PdfContentByte cb = pdfStamper.GetOverContent(pgNum);

					cb.AddTemplate(impPage, 1, 0, 0, 1, 0, 0);

					// Code 39 barcode 
					Barcode39 barcode39 = new Barcode39();
					barcode39.Code = _sBatchName;
					iTextSharp.text.Image image39 = barcode39.CreateImageWithBarcode(cb, null, null);
					image39.ScalePercent(80);
					// Centres the barcode on x = 298 pt, so a 200 pt wide image starts at 198.
					image39.SetAbsolutePosition(298 - image39.ScaledWidth / 2f, 646);
					cb.AddImage(image39);

					// Data Matrix barcode
					BarcodeDatamatrix barc = new BarcodeDatamatrix();
					barc.Generate(_sBatchName);
					iTextSharp.text.Image imc = barc.CreateImage();
					// Scales the matrix to 23.4 pt high, so an 18 pt image is scaled to 130%.
					imc.ScalePercent(23.4f / imc.Height * 100);
					imc.SetAbsolutePosition(88.5f, 648.5f);
					cb.AddImage(imc);

					cb.BeginText();
					// The font is Arial Bold from the Windows Fonts folder, located through windir
					// and embedded as CP1252.
					cb.SetFontAndSize(BaseFont.CreateFont(Environment.GetEnvironmentVariable("windir") + "\\Fonts\\arialbd.ttf", BaseFont.CP1252, true), 14);
					cb.SetTextMatrix(295, 687);
					cb.ShowText(_sBatchName);
					cb.SetTextMatrix(295, 621);
					cb.ShowText(_Items.ToString());
					cb.SetTextMatrix(295, 600);
					cb.ShowText(_Pages.ToString());
					cb.SetTextMatrix(295, 579);
					cb.ShowText(_dtRelease.ToSqlString(false));

					// we'll use Arial Bold 36-point for the reprint stamp
					if (_bReprint) {
						cb.SetFontAndSize(BaseFont.CreateFont(Environment.GetEnvironmentVariable("windir") + "\\Fonts\\arialbd.ttf", BaseFont.CP1252, true), 36);
						cb.SetTextMatrix(175, 500);
						cb.ShowText("** " + Resources.PdfPrint_Reprint + " **");
					}

					cb.EndText();
				}

			}
			catch (Exception e) {
				FenveviaTracer.Error(e);
				throw;
			}
			finally {
				if (pdfStamper.NotNull())
					pdfStamper.Close();

				if (pdfReader.NotNull())
					pdfReader.Close();
			}

			// Any paper other than A4 portrait is rescaled into a temp file, which then replaces
			// the output.
			if (!_PI.IsSameSize(new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait))) {
				string s = Utils.GetLocalTempFileName(".pdf");
				ResizeAndScalePages(s, _sFileName, _PI);
				Utils.FileForceMove(s, _sFileName);
			}

			FenveviaTracer.Trace("() - return");
		}	//	CreateHeaderSheet	

		/// <summary>Resizes the and scale pages so they fit new dimensions as the source.</summary>
		/// <param name="_sOutFilename">output file name.</param>
		/// <param name="_sFileName">Name of file we need to resize.</param>
		/// <param name="_piNewSize">New size of file.</param>
		public static void ResizeAndScalePages(string _sOutFilename, string _sFileName, FenveviaPaperInfo _piNewSize) {
			FenveviaTracer.Trace("(_sOutFilename='{0}', sFileName='{1}', _piSize={2})", _sOutFilename, _sFileName, _piNewSize);
			PdfReader reader = null;
			iTextSharp.text.Document document = null;

			try {
				// http://stackoverflow.com/questions/5990187/resizing-a-pdf-file-to-acceptable-dimensions
				reader = new PdfReader(_sFileName);

				document = new iTextSharp.text.Document(_piNewSize.GetPageRect());
				PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(_sOutFilename, FileMode.Create));

				document.Open();
				PdfContentByte cb = writer.DirectContent;

				for (int i = 1; i <= reader.NumberOfPages; i++) {
					document.NewPage();

					PdfImportedPage p = writer.GetImportedPage(reader, i);

					// The scale comes only from the widths of the target and page 1 and is applied
					// to every page. A4 to Letter gives 612 / 595 ≈ 1.029, with heights following
					// that factor.
					float factor = _piNewSize.GetPageRect().Width / reader.GetPageSize(1).Width;
					cb.AddTemplate(p, factor, 0, 0, factor, 0, 0);
				}

				FenveviaTracer.Trace("() - resized OK");
			}
			catch (Exception e) {
				FenveviaTracer.Error(e);
				throw;
			}
			finally {
				if (document.NotNull())
					document.Close();
				if (reader.NotNull())
					reader.Close();
			}

			FenveviaTracer.Trace("() - return");
		}	//	ResizeAndScalePages

		/// <summary>Creates the empty page--useful for the missing page in 4up printing and simplex work.</summary>
		/// <param name="_sFileName">File name of page to create.</param>
		/// <param name="_piSize">The PI input size.</param>
		public static void CreateBlankFile(string _sFileName, FenveviaPaperInfo _piSize) {
			FenveviaTracer.Trace("(sFileName='{0}', _piSize={1})", _sFileName, _piSize);
			System.IO.FileStream fileStream = null ;
			iTextSharp.text.Document document = null;
			PdfWriter writer = null;

			try {
				fileStream = new System.IO.FileStream(_sFileName, FileMode.Create);
				document = new iTextSharp.text.Document(_piSize.GetPageRect());
				writer = PdfWriter.GetInstance(document, fileStream);
				document.Open();
				// iTextSharp will not close a document with no pages, so a space gives it one.
				document.Add(new Paragraph(" "));
			}
			catch (Exception e) {
				FenveviaTracer.Error(e);
				throw;
			}
			finally {
				if (document.NotNull() && document.IsOpen())
					document.Close();

				if (writer.NotNull())
					writer.Close();

				if (fileStream.NotNull())
					fileStream.Close();
			}
			FenveviaTracer.Trace("() - return");
		}   //  CreateBlankFile

		/// <summary>
		/// Create custom strategy to improve extraction logic
		/// </summary>
		/// <seealso cref="http://itextsharp.10960.n7.nabble.com/LocationTextExtractionStrategy-tweak-td32892.html"/>
		public class OurLocationTextExtractionStrategy : LocationTextExtractionStrategy {
			protected override bool IsChunkAtWordBoundary(TextChunk chunk, TextChunk previousChunk) {
				float dist = chunk.DistanceFromEndOf(previousChunk);

				float spaceWidth = chunk.CharSpaceWidth;
				// A gap wider than spaceWidth / divisor, or an overlap beyond one space width,
				// starts a new word. A 3 pt space with divisor 2 splits at gaps over 1.5 pt.
				return (dist < -spaceWidth || dist > spaceWidth / CustomExtractionStrategySpaceWidthDivisor);
			}
		}	//	OurLocationTextExtractionStrategy
	}	//	PdfPrintUtils
}
