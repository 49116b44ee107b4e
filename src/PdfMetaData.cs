/*
 * Reads and writes custom entries in a PDF's document info dictionary with iTextSharp, under the
 * keys held in the KEY_ fields. The filename overloads wrap the reader-based ones. Get opens the
 * file, reads one key and closes it. Put stamps the change into a local temp PDF and then moves
 * that file over the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils
{
	public class PdfMetaData
	{
		public static string KEY_ADDRESS					= "FenveviaAddress";

		public static string KEY_SSC						= "FenveviaSSC";

		public static string KEY_DPS						= "FenveviaDPS";

		public static string KEY_ZONE						= "FenveviaZone";

		public static string KEY_ORIGINALSERVERID			= "FenveviaOriginalServerID";

		public static string KEY_ORIGINALLETTERID			= "FenveviaOriginalLetterID";
		public static string KEY_ORIGINALTEMPLATEID			= "FenveviaOriginalTemplateID";
		public static string KEY_ORIGINALUSERID				= "FenveviaOriginalUserID";
		public static string KEY_ORIGINALORGANISATIONID		= "FenveviaOriginalOrganisationID";
		public static string KEY_INSERTREF					= "FenveviaInsertRef";

		/// <summary>
		/// A missing key, or one stored with a null value, comes back as "" rather than null.
		/// </summary>
		public static string Get(PdfReader _pdfReader, string _sKey)
		{
			string sValue = "";
			_pdfReader.Info.TryGetValue(_sKey, out sValue);
			if (sValue == null)
				sValue = "";
			
			return sValue;
		}

		public static string Get(string _sFilename, string _sKey)
		{
			string sValue = "";

			PdfReader pdfReader = null;
			try
			{
				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sFilename, true);
				sValue = Get(pdfReader, _sKey);
			}
			finally
			{
				if (pdfReader != null)
					pdfReader.Close();
			}

			return sValue;
		}

		public static void Put(PdfReader _pdfReader, PdfStamper _pdfStamper, Dictionary<string, string> _dicNewInfo)
		{
			FenveviaTracer.Trace("([_dicInfo={0}])", _dicNewInfo.Count);

			// Merges into the reader's existing info, so keys not in _dicNewInfo carry over
			// unchanged and matching keys are overwritten. The whole merged dictionary is then
			// handed to the stamper.
			Dictionary<string, string> cDicInfo = _pdfReader.Info;
			foreach(KeyValuePair<string, string> pair in _dicNewInfo)
			{
				//the existing exception that prevents nulls inside info was removed in iTextSharp 4.1.6
				if(pair.Value == null)
					cDicInfo[pair.Key] = null;
				else if(cDicInfo.ContainsKey(pair.Key))
					cDicInfo[pair.Key] = pair.Value;
				else
					cDicInfo.Add(pair.Key, pair.Value);
			}
			_pdfStamper.MoreInfo = cDicInfo;
		}
	
		public static void Put(string _sFilename, string _sKey, string _sValue)
		{
			PdfReader pdfReader = null;
			PdfStamper pdfStamper = null;
			FileStream fs = null;
			// The stamper writes to a separate temp file because the reader still has the source
			// open.
			string sTempFilename = Utils.GetLocalTempFileName(".pdf");

			try
			{
				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(_sFilename, true);
				fs = new FileStream(sTempFilename, FileMode.Create);
				pdfStamper = new PdfStamper(pdfReader, fs);
				Dictionary<string, string> cDicInfo = new Dictionary<string, string>() { { _sKey, _sValue } };
				Put(pdfReader, pdfStamper, cDicInfo);

				// The stamper and reader are closed and set to null before the move, so the source
				// is released and the finally block does not close them again.
				pdfStamper.Close();
				pdfStamper = null;
				pdfReader.Close();
				pdfReader = null;

				Utils.FileForceMove(sTempFilename, _sFilename);
			 }
			finally
			{
				// This cleanup only does work on the exception path.
				if(pdfStamper != null)				pdfStamper.Close();
				if(pdfReader != null)				pdfReader.Close();
				if(fs != null)				fs.Close();
			}
		}
	}
}
