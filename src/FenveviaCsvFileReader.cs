namespace Raldator.LibUtils
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Raldator.LibUtils.Properties;
    using System.Diagnostics;

    /// <summary>
    /// This class is used in batch processing where the input filename has an extension of .csv (comma separated variables).
    /// </summary>
    public class FenveviaCsvFileReader
    {
        // Constants
        #region CSV Constants
        protected const int CSV_MAX_FIELDS = 400;
        protected const string CSV_POSTCODE_HEADER = "PostCode";	// Fixed 'PostCode' header for recognition
        protected const int CSV_MIN_BATCH = 10;
        protected const int CSV_DEFAULT_BATCH = 50;
        protected const int CSV_MAX_BATCH = 100;
        public const string CSV_SSC_HEADER = "FenveviaSSC";
        public const string CSV_DPS_HEADER = "FenveviaDPS";
        public const string CSV_ERR_HEADER = "FenveviaERROR";
        public const string InProgressSuffix = ".ip";
        public const string UserPrefix = "user_";
        #endregion CSV Constants
        #region Members
        protected StreamReader m_stmReader;
        protected Encoding m_Encoding; 
        protected string m_sHeaderLine = "";
        protected int m_SSCcol = -1;
        protected int m_DPScol = -1;
        #endregion Members

        // Constructor
        #region Constructor
        public FenveviaCsvFileReader(string _sFilename, int _BatchSize = CSV_DEFAULT_BATCH)
        {
            FileName = _sFilename;
            PostCodeColumn = -1;
            LinesProcessed = 0;
			// HeaderColumns starts empty, so HasHeaderRow is false until Open finds a header.
			HeaderColumns = new string[0];
            SuccessCt = 0;
            ErrorCt = 0;
            ErrorMessage = "";
            // The batch size is clamped to CSV_MIN_BATCH..CSV_MAX_BATCH, so 5 becomes 10, 500
            // becomes 100 and 50 stays 50. Only the constructor clamps; the public BatchSize
            // setter stores any value.
            BatchSize = Math.Max(CSV_MIN_BATCH, Math.Min(_BatchSize, CSV_MAX_BATCH)); // Clip between min and max
        }
        #endregion Constructor

        // Public Methods
        #region Public Methods
        public void RawOpen()
        {
            FenveviaTracer.Trace("()");
            // The encoding comes from the byte order mark; a file without one is read with
            // Encoding.Default.
            m_Encoding = GetFileEncoding(FileName);
            m_stmReader = new StreamReader(FileName, m_Encoding);
        } // RawOpen ()

        /// <summary>
        /// This leaves the stream at the first data line, whether or not a header row was found.
        /// </summary>
        public void Open(bool _bValidateHeader = false)
        {
            FenveviaTracer.Trace("()");
            RawOpen();
            
            // Read the first line
            if (Peek())
            {
                m_sHeaderLine = ReadWholeLine();
                HeaderColumns = SplitLineIntoFields(m_sHeaderLine, 1, 0);
                FenveviaAddressInfo addr = new FenveviaAddressInfo(HeaderColumns, 8, -1, -1);
                // A first line that itself reads as an address with a valid postcode is data, not
                // a header. The file is reopened from the start with the encoding already
                // detected, and HeaderColumns is emptied so HasHeaderRow is false.
                if (addr.ValidPostCodeFormat)
                {
                    // No header line
                    Close();
                    m_stmReader = new StreamReader(FileName, m_Encoding);
					HeaderColumns = new string[0];
                }
                else
                {
                    GetPostcodeColumn(HeaderColumns, _bValidateHeader);
                }
            }
        } // Open()
        public void Close()
        {
            FenveviaTracer.Trace("()");
            if (m_stmReader != null) { m_stmReader.Close(); }
        } // Close()

        /// <summary>
        /// This is false before RawOpen or Open as well as at end of stream.
        /// </summary>
        public bool Peek() { return m_stmReader != null && m_stmReader.Peek() >= 0; }

        public int GetCount()
        {
            // This consumes the rest of the stream, so no lines can be read afterwards. It counts
            // '\n' characters, so a last line without a line break is not counted, and a quoted
            // field spanning lines adds one per embedded break.
            return m_stmReader.ReadToEnd().OccurencesOf('\n');
        }
        #endregion Public Methods

		#region Properties
        public string FileName { get; protected set; }
        public int LinesProcessed { get; protected set; }
		public int PostCodeColumn { get; protected set; }
		public string[] HeaderColumns { get; set; }
        public int BatchSize { get; set; }
        public int SuccessCt { get; set; }
        public int ErrorCt { get; set; }
        public string ErrorMessage { get; set; }
        public int InitiatingUserID { get; set; }
        public int InitiatingOrganisationID { get; set; }

        public bool HasHeaderRow { get { return HeaderColumns.Length > 0; } }
        public bool HasPostCodeColumn { get { return HasHeaderRow && PostCodeColumn >= 0; } }

        #endregion Properties

        // Processing Functions
        #region Processing Functions
        /// <summary>
        /// Read in lines from Forename.csv batch files
        /// </summary>
        public string[] ReadBatch()
        {
            FenveviaTracer.Trace("()");
            int ctr;
            List<string> lstLines = new List<string>();
            // This returns fewer than BatchSize entries at end of file and an empty array once the
            // stream is exhausted. Each entry is one logical record, which may span several
            // physical lines.
            for (ctr = 0; m_stmReader.Peek() >= 0 && ctr < BatchSize; ctr++)
            {
                string sLine = ReadWholeLine();
                lstLines.Add(sLine);
            }
            FenveviaTracer.Trace("() - returns {0} items", lstLines.Count);
            return lstLines.ToArray();
        } // ReadBatch()

        /// <summary>
        /// This relies on HeaderColumns already holding the header. HasPostCodeColumn stays false
        /// while HeaderColumns is empty, so the duplicate check would never fire. A second
        /// 'PostCode' column throws. A missing one throws only with _bValidateHeader, otherwise
        /// PostCodeColumn stays -1.
        /// </summary>
        protected void GetPostcodeColumn(string[] _asFields, bool _bValidateHeader)
        {
            FenveviaTracer.Trace("(asFields={0})", string.Join("~",_asFields));
			int ctr;

			// Find postcode position. It must exist or it is optional as per _bValidateHeader. It must only exist once.
            for (ctr = 0; ctr < _asFields.Length; ctr++)
			{
				if (_asFields[ctr].Is(CSV_POSTCODE_HEADER))
				{
					if (!HasPostCodeColumn)
					{
						PostCodeColumn = ctr;
						FenveviaTracer.Trace("() - m_PostCodeColumn={0}", PostCodeColumn);
					}
					else
					{
                        throw new FenveviaInvalidCSVLineException(Resources.CSVfile_Header_Line_Contain_One_PostCode);
					}
				}
			}
			
			// Did we find the post code?
			if (!HasPostCodeColumn && _bValidateHeader)
			{
                throw new FenveviaInvalidCSVLineException(Resources.CSVfile_Header_Line_Must_Contain_PostCode);
			}
        } // GetPostcodeColumn()

        /// <summary>
        /// This reads HeaderColumns, so it must run after Open, and both columns stay -1 when there
        /// is no header row. The first occurrence wins; later duplicates are left for the later
        /// Fenvevia* field validation.
        /// </summary>
        protected void GetSSCandDPScolumns()
        {
            // Find current SSC and DPS fields, if any. 
            // They are intirely optional, but if they exist, they must only exist once.
            m_SSCcol = -1;
            m_DPScol = -1;
            for (int ctr = 0; ctr < HeaderColumns.Length; ctr++)
            {
                // Do NOT throw an exception here, it will be thrown later when we validate all Fenvevia* fields and check valid format
                if (m_SSCcol == -1 && HeaderColumns[ctr].Is(FenveviaCsvFileReader.CSV_SSC_HEADER)) { m_SSCcol = ctr; }
                if (m_DPScol == -1 && HeaderColumns[ctr].Is(FenveviaCsvFileReader.CSV_DPS_HEADER)) { m_DPScol = ctr; }
            }
        } // GetSSCandDPScolumns()
        #endregion Processing Functions

        // Private Methods
        #region Private Methods
        public string ReadWholeLine()
        {
            string sLine = "", sHalfLine = "";
            while (m_stmReader.Peek() >= 0)	// Loop back reading more lines until end of the csv or an even number of double quotes when everything is nice and clean!
            {
                // Each physical line is trimmed before joining, so spaces at the edges of a line
                // inside a quoted field are lost.
                sLine = sHalfLine + m_stmReader.ReadLine().Trim();
                // A doubled quote inside a field adds two, so only an unclosed quoted field leaves
                // the count odd. That field then continues on the next physical line, rejoined
                // with "\r\n".
                if (!sLine.OccurencesOf('\"').IsOdd()) { break; }
                FenveviaTracer.Trace("() - odd number of double-quotes.  Line will be combined with next one");
                sHalfLine = sLine += "\r\n"; // If we loop back, we need the original text with an extra line break in the middle
            }

            // Sometimes csv lines end in spurious commas and they should be ignored!
            sLine = sLine.TrimEnd(new char[] { '\t', ' ', ',' });
            // Trailing empty fields are dropped along with the commas, so 'a,b,,' returns 'a,b'
            // and splits into two fields. At end of stream this returns "".
            return sLine;
        } // ReadWholeLine() // Used only by batch functions

        /// <summary>
        /// Quotes are removed, a doubled quote inside a quoted field becomes one quote, and commas
        /// inside quotes do not split. Each field is trimmed, including spaces that were inside
        /// quotes. For example, a, "b,""c""" gives [a] and [b,"c"].
        /// </summary>
        public string[] SplitLineIntoFields(string _sCurrentLine, int _LineNum, int _MinColumns = 0)
        {
            List<string> lstValues = new List<string>();
            bool bInsideQuote = false;
            int ctr;
            string sValue = "";
            for (ctr = 0; ctr < _sCurrentLine.Length; ctr++)
            {
                var ch = _sCurrentLine[ctr];
                if (ch == ',' && !bInsideQuote)
                {
                    lstValues.Add(sValue.Trim());
                    sValue = "";
                    // This is checked at each separator, so a line may hold at most CSV_MAX_FIELDS
                    // (400) fields; the 400th comma throws.
                    if (lstValues.Count >= CSV_MAX_FIELDS)
                    {
                        throw new FenveviaInvalidCSVLineException(String.Format(Resources.CSVfile_Number_Fields_Greater_Maximum, LinesProcessed + _LineNum + 1, CSV_MAX_FIELDS));
                    }
                }
                else if (ch == '\"')
                {
                    if (bInsideQuote)
                    {
                        if (ctr + 1 < _sCurrentLine.Length && _sCurrentLine[ctr + 1] == '\"')
                        {
                            sValue += '\"';
                            ctr++;
                        }
                        else
                        {
                            bInsideQuote = false;
                        }
                    }
                    else
                    {
                        bInsideQuote = true;
                    }
                }
                else
                {
                    sValue += ch;
                }
            }
            // An empty last field is not added, so an empty line yields no fields.
            if (sValue.NotEmpty()) lstValues.Add(sValue.Trim());

            // Fewer fields than _MinColumns is an error; a value of 0 disables the check.
            if (lstValues.Count < _MinColumns)
            {
                throw new FenveviaInvalidCSVLineException(String.Format(Resources.CSVfile_Number_Fields_Less_Minimum, LinesProcessed + _LineNum + 1, _MinColumns));
            }
            // Add any blanks to the existing columns to satisfy minimums
            if (_MinColumns > 0)
            {
                for (int ctr2 = lstValues.Count; ctr2 < _MinColumns; ctr2++)
                {
                    lstValues.Add(""); // Forgive CSV files with blank or null columns at the end
                }
            }
            return lstValues.ToArray();
        } // SplitLineIntoFields() 

        #endregion Private Methods

        #region Static Methods
        /// <summary>
        /// Read first 5 bytes to determine file encoding type
        /// </summary>
        /// <param name="_sFile">Path to file</param>
        /// <returns>file encoding</returns>
        protected Encoding GetFileEncoding(string _sFile)
        {
            Encoding enc = Encoding.Default;

            byte[] data = new byte[5];
            FileStream stmFile = new FileStream(_sFile, FileMode.Open, FileAccess.Read);

            // Read may return fewer than 5 bytes for a short file; each test checks ret so that
            // only bytes actually read are compared.
            int ret = stmFile.Read(data, 0, 5);

            // The four-byte UTF-32 little-endian mark must be tested before the two-byte UTF-16
            // little-endian mark, because both start with FF FE.
            if (ret > 2 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                enc = Encoding.UTF8;
            else if (ret > 3 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0 && data[3] == 0)
                enc = Encoding.UTF32;
            else if (ret > 1 && data[0] == 0xFF && data[1] == 0xFE)
                enc = Encoding.Unicode;
            else if (ret > 1 && data[0] == 0xFE && data[1] == 0xFF)
                enc = Encoding.BigEndianUnicode;
            else if (ret > 4 && data[0] == 0 && data[1] == 0 && data[2] == 0xFE && data[3] == 0xFF)
                enc = new UTF32Encoding(true, true);
            else if (ret > 2 && data[0] == 0x2b && data[1] == 0x2f && data[2] == 0x76)
                enc = Encoding.UTF7;

            // The probe stream is closed before RawOpen opens its own StreamReader on the same
            // path.
            stmFile.Close();

            return enc;

        } // GetFileEncoding()

        #endregion Static Methods
    } // FenveviaCsvFileReader
} // namespace Raldator.LibUtils
