namespace Raldator.LibUtils
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using Microsoft.Win32;
    using Raldator.LibUtils.Properties;
    using System.Linq;
    using static DbaseUtils;

    /// <summary>
    /// Defines an address after usefult manipulations, has code for printing 
    /// the address, barcodes etc onto typical Acorn templates
    /// </summary>
    public class FenveviaAddressInfo
    {
        /* ---- Static Members ---- */

        /// <summary>
        /// String signifying we want to retrieve information from a spread-sheet
        /// </summary>
        public const string CSV_FILE_ID = "[CSV FILE]";

        /// <summary>
        /// This is strictly speaking seven, but we assume that any address of more than 8 lines 
        /// has got its postcode included, in which case we must overwrite the last line.
        /// </summary>
        public const int MAX_ADDRESS_LINES = 8;

        /// <summary>
        /// If the user supplies a more complex Mailmark SCID we need to track the number of code 
        /// but currently ignore that feature.
        /// </summary>
        public const int NUM_UID_CHARS_IN_MAILMARK = 7;

        /// <summary>
        /// The customer code within the Mailmark, we splice in the UID and PostCode from the database
        /// </summary>
        public const char MAILMARK_CLASS_MARKER = '#';

        /// <summary>
        /// Mailmark constants
        /// </summary>
        public const string MAILMARK_UID_MARKER      = "UUUUUUU";
        /// <summary>
        /// StampOntoPdf fills these by length: the 7-character UID gets the last 7 digits of the
        /// 10-digit letter ID, CCC gets its first 3, and the 9-character postcode marker gets the
        /// postcode and DPS padded to 9.
        /// </summary>
        public const string MAILMARK_POSTCODE_MARKER = "PPPPPPPPP";
        public const string MAILMARK_CUSTOM_MARKER   = "CCC";

        /// <summary>
        /// How we express our address confidence: Unknown = 0, 
        /// Correct = 1, PostcodeModified = 2, NotUnique = 3,
        /// Poor=4
        /// </summary>
        public enum AddressConfidence { Unknown=0, Correct=1, PostcodeModified=2, NotUnique=3, Poor=4, Invalid=5 };

        /// <summary>
        /// Various options for the constructor
        /// </summary>
        [Flags]
        public enum AddressInfoOptions : int { Default=0, DontStripDuplicateLines=1, DontStripEmptyLines=2, SimpleTextExtraction=4 };

        /// <summary>
        /// a list of address separators for splitting
        /// </summary>
        public static string[] ConstructSeparators = new string[]{"\r\n","\n",","};

        /// <summary>
        /// concatenation string for 'address only' ToString()
        /// </summary>
        public static string ToStringSeparator = "\n";

        /* ---- Address Information Class Members ---- */

        /// <summary>
        /// The address has the following format:
        /// addr[0]: personal name
        /// addr[1..numLines-3] optional company or address lines
        /// [numLines-2] First line of address (house number etc)
        /// [numLines-1] PostCode
        /// </summary>
        protected string[] m_asAddress;

        /// <summary>
        /// construct address information object from a generic array of address fields
        /// </summary>
        /// <param name="_asAddrFields">array of address fields</param>
        /// <param name="_PostCodeColumn">this column heads the postcode</param>
        /// <param name="_SscColumn">SSC column</param>
        /// <param name="_DpsColumn">DPS column</param>
        /// <param name="_Options">Address formatting options</param>
        public FenveviaAddressInfo(string[] _asAddrFields, int _PostCodeColumn, int _SscColumn = -1, int _DpsColumn = -1, int _Options = (int)AddressInfoOptions.Default) : this()
        {
            List<string> addr = new List<string>();
            // Takes the columns from 0 up to the postcode column inclusive. A postcode column of 0
            // or less means columns 0-8, and the range is clamped to the array. For example, 12
            // fields with postcode column 5 use columns 0-5.
            int lastCol = _PostCodeColumn > 0 ? _PostCodeColumn : 8;
            lastCol = Math.Min(lastCol, _asAddrFields.Length-1);

            for (int i = 0; i <= lastCol; i++)
            {
                if (_asAddrFields[i].NotEmpty() || _Options.HasFlag(AddressInfoOptions.DontStripEmptyLines))
                {
                    addr.Add(_asAddrFields[i]);
                }
            }
            // The fields are joined with "\n", then split again on ConstructSeparators, so a field
            // holding commas becomes several lines.
            CommonConstruct(string.Join("\n", addr), _Options, "\r\n^\n");
            // SSC and DPS are set after CommonConstruct, which does not touch them. An
            // out-of-range column leaves the "" from the default constructor.
            if (_SscColumn >= 0 && _SscColumn < _asAddrFields.Length) SSC = _asAddrFields[_SscColumn];
            if (_DpsColumn >= 0 && _DpsColumn < _asAddrFields.Length) DPS = _asAddrFields[_DpsColumn];
        }

        /// <summary>
        /// Fills in the SSC if it's present in the database
        /// </summary>
        /// <param name="_bFromPostcodeOnly">search by postcode only so the SSC is bad</param>
        /// <param name="_dBase">The database to search</param>
        public void LookupSSC(bool bPostcodeOnly, FenveviaDatabase _DBase)
        {
            FenveviaTracer.Trace("(bPostcodeOnly={0})", bPostcodeOnly);
            char cZone;
            string sSSC = SSCUtils.GetSSCFromPostCode(PostCode, out cZone, _DBase);
            if (!bPostcodeOnly && SSCUtils.GetSSCFromPostTown(this[NumLines - 2], _DBase) != sSSC) throw new MailsortSSCNotFoundException(this[NumLines - 2]);
            SSC = sSSC;
            Zone = cZone;
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Claculates DPS into the public DPS.
        /// </summary>
        /// <param name="_FPC">Optional pre-initilaised Postcoder object</param>
        public void LookupDPS(FastPostCoder _FPC = null)
        {
            FenveviaTracer.Trace("()");
            FastPostCoder lFPC = _FPC;
            try { if (lFPC == null) lFPC = new FastPostCoder(); }
            catch (Exception _e) { throw new PostcoderInvalidAddressException(_e.Message); } // PostCoder not installed or not licensed: no DPS
            try
            {
                AddressConfidence Confidence = AddressConfidence.Unknown;
                string sModifiedPostCode = "";
                // DPS is assigned before the confidence checks, so it keeps the returned value
                // even when one of the checks below throws.
                DPS = lFPC.GetAddressDPS(this, ref Confidence, ref sModifiedPostCode);
                if (Confidence == AddressConfidence.NotUnique) throw new PostcoderNotUniquePremisesException(Confidence + ": " + ToString(", "));
                // Only Correct and PostcodeModified are accepted.
                if (Confidence != AddressConfidence.Correct && Confidence != AddressConfidence.PostcodeModified) throw new PostcoderInvalidAddressException(Confidence + ": " + ToString(", "));
            }
            finally
            {
                if (_FPC == null) lFPC.Close();
            }
            FenveviaTracer.Trace("() - returns '{0}'", DPS);
        }

        /// <summary>
        /// Hundreds of variations possible:
        /// see postcode-formats.txt.
        /// </summary>
        /// <param name="_sPostCode"></param>
        /// <returns></returns>
        protected bool IsProbablePostCode(ref string _sPostCode)
        {
            // The ref argument is never changed here. For example, "SW1A 1AA" fails the first
            // pattern because S is outside its first class, then passes the general UK pattern.
            bool bResult = false;

            if (_sPostCode.NotEmpty() && _sPostCode.Length == 8)
            {
                Regex re = new Regex("[AC-FHKNPRTV-Y]{1}[0-9W]{2} [AC-FHKNPRTV-Y0-9]{4}", RegexOptions.IgnoreCase);
                if (re.IsMatch(_sPostCode.Replace("\n", " "))) return true;
            }
            if (_sPostCode.NotEmpty()) // UK formats: A9 9AA, A99 9AA, A9A 9AA, AA9 9AA, AA99 9AA, AA9A 9AA (space optional), GIR 0AA
                bResult = Regex.IsMatch(_sPostCode.Trim(), "^([A-Z]{1,2}[0-9][A-Z0-9]? ?[0-9][ABD-HJLNP-UW-Z]{2}|GIR ?0AA)$", RegexOptions.IgnoreCase);
            return bResult;
        }

        /// <summary>
        /// Splits off a trailing postcode from the line, if there is one.
        /// </summary>
        /// <param name="_sInLine"></param>
        /// <param name="_SplitLines"></param>
        /// <returns></returns>
        protected bool EndsInProbablePostcode(string _sInLine, out string[] _SplitLines)
        {
            bool bResult = false;
            _SplitLines = null;
            try
            {
                // This tries the last word, then the last two words. For example, "Leeds LS1 4AP"
                // gives ["Leeds", "LS1 4AP"]. A line holding only "LS1 4AP" gives ["", "LS1 4AP"],
                // and the caller drops the empty part. Exceptions are logged and count as no
                // postcode.
                string[] asWords = _sInLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (asWords.Length == 1)
                {
                    string sPostCode = asWords[0].Trim();
                    if (IsProbablePostCode(ref sPostCode))
                    {
                        _SplitLines = new string[1];
                        _SplitLines[0] = sPostCode;
                        bResult = true;
                    }
                }
                else if (asWords.Length >= 2)
                {
                    int iPCWords = 0;
                    string sPostCode = asWords[asWords.Length - 1].Trim();

                    if (IsProbablePostCode(ref sPostCode))
                    {
                        iPCWords = 1;
                    }
                    else
                    {
                        sPostCode = asWords[asWords.Length - 2].Trim() + " " + asWords[asWords.Length - 1].Trim();
                        if (IsProbablePostCode(ref sPostCode))
                        {
                            iPCWords = 2;
                        }
                    }

                    if (iPCWords != 0)
                    {
                        _SplitLines = new string[2];
                        _SplitLines[0] = String.Join(" ", asWords, 0, asWords.Length - iPCWords);
                        _SplitLines[1] = sPostCode;
                        bResult = true;
                    }
                }
            }
            catch (Exception e)
            {
                FenveviaTracer.Error(e);
            }
            return bResult;
        }

        /// <summary>
        /// Draw the main address block
        /// </summary> 
        /// <param name="_PdfCB">content byte to draw upon</param>
        /// <param name="_rcStamp">stamp rectangle bottom-reference</param>
        /// <param name="_fontH">font height</param>
        protected void DrawAddress(iTextSharp.text.pdf.PdfContentByte _PdfCB, Rectangle _rcStamp, float _fontH)
        {    
            float Xpos = _rcStamp.Left + FenveviaPaperInfo.Mm2Pt((float)Envelope.Addr_X);
            // 2.8346pt is 1mm. Text is placed by its baseline, so one font height is subtracted to
            // keep the first line inside the box.
            float Ypos = _rcStamp.Top - FenveviaPaperInfo.Mm2Pt((float)Envelope.Addr_Y) - _fontH + 2.8346f; // 1mm below top

            for (int i = 0; i < NumLines; i++)
            {
                _PdfCB.SetTextMatrix(Xpos, Ypos);
                _PdfCB.ShowText(m_asAddress[i]);
                Ypos = Ypos - _fontH;
            }
        }

        /// <summary>
        /// Draw a short string indicated the dps this address corresponds to, lineheight is 
        /// twice address so out-of-sight if acorn 1 is being used on this letter
        /// </summary>
        protected void DrawSSC(PdfContentByte _PdfCB, Rectangle _rcStamp, float _fontH)
        {            
            float Xpos = _rcStamp.Left + FenveviaPaperInfo.Mm2Pt((float)Envelope.SSC_X);
            float Ypos = _rcStamp.Top - FenveviaPaperInfo.Mm2Pt((float)Envelope.SSC_Y) - _fontH + 2.8346f; // 1mm below top

            _PdfCB.SetTextMatrix(Xpos, Ypos);
            // A fixed placeholder is drawn when there is no DPS.
            _PdfCB.ShowText(DPS.NotEmpty() ? DPS:"XX1111-111");
        }

        /// <summary>
        /// Draw the 128-code representation of the UID. 
        /// Create and fill a form with the barcode.
            /// Optimum 128 size is 2-3, see documentation, it doesn't seem to need a high-res PdfTemplate
        /// </summary>
        /// <param name="_PdfCB">content byte to draw upon</param>
        /// <param name="_LetterID">letter unique id</param>
        /// <param name="_rcStamp">stamp rectangle bottom-reference</param>
        protected void DrawUID(iTextSharp.text.pdf.PdfContentByte _PdfCB, long _LetterID, Rectangle _rcStamp)
        {
            iTextSharp.text.Image Pdf128 = null;

            iTextSharp.text.pdf.Barcode128 barcode = new iTextSharp.text.pdf.Barcode128();
            // For example, letter ID 1234 gives "95 0000001234". The ID is padded to 10 digits but
            // not shortened.
            barcode.Code = ("95 "+_LetterID.ToString().PadLeft(10, '0'));
            Pdf128 = barcode.CreateImageWithBarcode(_PdfCB, null, null);
            Pdf128.ScaleAbsoluteHeight(0.8f * Pdf128.Height);    // Arial too bold at this size; size after image calcs
            Pdf128.ScaleAbsoluteWidth(0.9f * Pdf128.Width);
            Pdf128.SetAbsolutePosition(0, 0);

            float bw = 2.8346f;
            // The white backing is bw (1mm) larger than the scaled barcode on every side.
            float rw = Pdf128.ScaledWidth + (2 * bw);
            float rh = Pdf128.ScaledHeight + (2 * bw);
            _PdfCB.SetColorFill(iTextSharp.text.BaseColor.WHITE);
            _PdfCB.Rectangle(_rcStamp.Left + FenveviaPaperInfo.Mm2Pt((float)Envelope.UID_X) - bw, 
                             _rcStamp.Top  - FenveviaPaperInfo.Mm2Pt((float)Envelope.UID_Y) - Pdf128.Height - bw,
                             rw, rh);
            _PdfCB.Fill();
            _PdfCB.SetColorFill(iTextSharp.text.BaseColor.BLACK);

            PdfTemplate template = _PdfCB.CreateTemplate(Pdf128.ScaledWidth, Pdf128.ScaledHeight);
            template.AddImage(Pdf128);
            _PdfCB.AddTemplate(template, _rcStamp.Left + FenveviaPaperInfo.Mm2Pt((float)Envelope.UID_X),
                                         _rcStamp.Top - FenveviaPaperInfo.Mm2Pt((float)Envelope.UID_Y) - Pdf128.Height);
        }

        /* ---- Public Member Functions ---- */

        /// <summary>
        /// regular constructor, start new address first
        /// </summary>
        protected FenveviaAddressInfo ()
        {
            // m_asAddress stays null here, and CommonConstruct relies on that to split its input.
            SSC = "";
            DPS = "";
            FormerPostCode = "";
            Envelope = null;
            ValidPostCodeFormat = false;
        }

        /// <summary>
        /// defalt constructor, address is a ctrl-R-separated multi-line string
        /// </summary>
        /// <param name="_sAddr">address</param>
        public FenveviaAddressInfo(string _sAddr, int _Options = (int)AddressInfoOptions.Default, string _sSSC = "", string _sDPS = "") : this()
        {
            CommonConstruct(_sAddr, _Options);
            this.SSC = _sSSC;
            this.DPS = _sDPS;
        }

        /// <summary>
        ///  Pass in a textual rectangle, e.g. 0,0,100,100 will be bottom left in PDF draw order
        ///  This constructor only builds the 'user' view of the address, we'll need SSC and DPS as well
        /// </summary>
        /// <param name="_pdfReader">where to extract the address from</param>
        /// <param name="_PageNum">starts at 1</param>
        /// <param name="_rcAddress">false = Assume PDF indexing, where 0,0 = bottom left</param>
        public FenveviaAddressInfo(PdfReader _pdfReader, int _PageNum, System.Drawing.Rectangle _rcAddress, int _Options = (int)AddressInfoOptions.Default) : this()
        {
            FenveviaPaperInfo PI = new FenveviaPaperInfo(_pdfReader.GetPageSizeWithRotation(_PageNum));

            ValidPostCodeFormat = false;

            string sAddress = "";
            string sScanned = PdfPrintUtils.ScanTextRectangle(_pdfReader, _PageNum, _rcAddress, _Options.HasFlag(AddressInfoOptions.SimpleTextExtraction));
    
            sAddress = PdfPrintUtils.CleanExtractedAddressString(sScanned);
    
            // Fill in all user-understandable info
            CommonConstruct(sAddress, _Options);

            // correct a common mis-scanning situation
            if (NumLines > 0 && m_asAddress[0].Length == 3 && m_asAddress[0].MatchesPattern("999"))
            {
                string[] asShuffledAddr = new string[NumLines - 1];
                Array.Copy(m_asAddress, 1, asShuffledAddr, 0, NumLines - 1);
                m_asAddress = asShuffledAddr;
            }

            if (!ValidPostCodeFormat && NumLines > 0)
            {
                // resize postcode to what we've scanned: could just about salvage corrupted.
                Array.Resize(ref m_asAddress, NumLines + 1);
                m_asAddress[NumLines - 1] = "";
            }
        }

        /// <summary>
        /// Construct that involves de-mulitiplexing address and removing duplicate lines 
        /// </summary>
        /// <param name="_sAddr"></param>
        /// <param name="_Options"></param>
        /// <param name="_separatorsString"></param>
        protected void CommonConstruct(string _sAddr, int _Options, string _separatorsString = "")
        {
            // we also want to be able to split a multi-line input string
            if (m_asAddress == null)
            {
                // The input is split only on the first call. Commas split lines too.
                m_asAddress = _sAddr.Split(FenveviaAddressInfo.ConstructSeparators, _Options.HasFlag(AddressInfoOptions.DontStripEmptyLines)?StringSplitOptions.None:StringSplitOptions.RemoveEmptyEntries);
            }

            // Worry, the postcode may have been embedded in the address, multi-lined or otherwise
            List<string> lstAddrLines = new List<string>();

            // The loop stops at the first line that ends in a postcode, and later lines are
            // dropped. For example, ["A", "B LS1 4AP", "X"] becomes ["A", "B", "LS1 4AP"]. Only
            // the lines visited are trimmed.
            for (int i = 0; i < NumLines && !ValidPostCodeFormat; i++)
            {
                m_asAddress[i] = m_asAddress[i].Trim();                   // because address may have had spaces inserted for formatting
                string sLine = m_asAddress[i];

                if (sLine.NotEmpty() || _Options.HasFlag(AddressInfoOptions.DontStripEmptyLines))
                {
                    string[] psSplitLines = null;
                    if (EndsInProbablePostcode(sLine, out psSplitLines))
                    {
                        foreach (var l in psSplitLines)
                        {
                            if (l.NotEmpty())
                            {
                                lstAddrLines.Add(l);
                            }
                        }
                        ValidPostCodeFormat = true;
                    }
                    else
                    {
                        lstAddrLines.Add(sLine);
                    }
                }
            }
            // An empty address is left as it is, with ValidPostCodeFormat false.
            if (m_asAddress.Length > 0)
            {
                m_asAddress = _Options.HasFlag(AddressInfoOptions.DontStripDuplicateLines) ? lstAddrLines.ToArray() : RemoveDuplicateLines(lstAddrLines.ToArray());

                // Enforce max address length by creating a NEW locally-defined postcode which we will revert
                if (m_asAddress.Length > MAX_ADDRESS_LINES)
                {
                    string[] asClippedArray = new string[MAX_ADDRESS_LINES];
                    Array.Copy(m_asAddress, asClippedArray, MAX_ADDRESS_LINES - 1);
                    asClippedArray[MAX_ADDRESS_LINES - 1] = PostCode;
                    m_asAddress = asClippedArray;
                }

                // only do this if, as a PDF, in which case the postcode was last line anyway
                // and the scanned postcode is still tentative. Otherwise we'll lengthen the string.
                if (m_asAddress.Length > 0 && !ValidPostCodeFormat)
                {
                    // If no line matched in the loop, the flag is set only when the last line
                    // passes the postcode test.
                    ValidPostCodeFormat = IsProbablePostCode(ref m_asAddress[NumLines - 1]);
                }
            }
        }

        /// <summary>
        /// The post code may not be in this lowest position, but as an easy-to-decipher private name
        /// is preferable to a lone company said down here so all address info appear as complete lines 
        /// </summary>
        public int NumLines { get { return m_asAddress.Length; } }

        /// <summary>
        /// returns the appropriately indexed address string. This 
        /// mainly makes the code elsewhere cleaner.
        /// </summary>
        /// <param name="key">zero-based line index</param>
        /// <returns>the address line, or an empty string if out of range</returns>
        public string this[int key]
        {
            // An out-of-range index returns "", so this[NumLines - 2] on a 1-line address is "".
            get { return key < 0 || key >= m_asAddress.Length ? "" : m_asAddress[key]; }
        }

        /// <summary>
        /// Return last element, which should be valid PostCode although we don't validate it now.
        /// </summary>
        public string PostCode { get { return m_asAddress.Length > 0 ? m_asAddress[m_asAddress.Length - 1] : ""; } }

        /// <summary>
        /// Return first element, unless it looks like a confidential private name is mentioned first
        /// which makes us take the next element.
        /// </summary>
        public string Recipient { 
            get
            {
                // The first line is skipped only when it contains one of these words and a second
                // line exists.
                if (m_asAddress.Length > 1)
                {
                    if (m_asAddress[0].Has("private") || m_asAddress[0].Has("confidential") || m_asAddress[0].Has("parent or") || m_asAddress[0].Has("not a circular"))
                    {
                        return m_asAddress[1];
                    }
                }
                return m_asAddress.Length > 0 ? m_asAddress[0] : "";
            }
        }

        /// <summary>
        /// Server Site Code, only useful if this address is 'easy to sort'
        /// </summary>
        public string SSC { get; set; }

        /// <summary>
        /// Delivery Point Suffix this address corresponds to.
        /// </summary>
        public string DPS { get; set; }

        /// <summary>
        /// Some addresses are not valid so have 9Z DPS. And others just don't have them since we don't guess.
        /// </summary>
        public bool ValidDPS { get { return DPS.NotEmpty() && !DPS.Has("9Z"); } }

        /// <summary>
        /// The DPS zone, if we need to trigger bespoke handling for either London/BFPO which don't need
        /// lodgement via a hub site. 
        /// </summary>
        public char Zone { get; set; }

        /// <summary>
        /// Envelope Information
        /// </summary>
        public FenveviaEnvelopeInfo Envelope { get; set; }


        /// <summary>
        /// helper function
        /// </summary>
        public System.Drawing.Rectangle Box { get { return Envelope == null ? new System.Drawing.Rectangle(10,40,80,40) : Envelope.Box; } }

        /// <summary>
        /// In case we get replaced by a correct PostCode
        /// </summary>
        public string FormerPostCode { get; private set; }

        /// <summary>
        /// User can indicate that this postcode has explicitly altered (and therefore stays valid)
        /// </summary>
        public bool ValidPostCodeFormat { get; private set; }

        /// <summary>
        /// Letter can have a tracked postcode modification
        /// we had to remove setter or this got called for empty strings when attempting updates
        /// even if additional check for 'has' was made.
        /// </summary>
        public bool PostCodeModified { get { return FormerPostCode.NotEmpty(); } }
  
        /// <summary>
        /// used in the matching algorithm, which doesn't work off a database, so can't exploit memberwiseclone 100%
        /// </summary>
        /// <returns></returns>
        public FenveviaAddressInfo DeepCopy()
        {
            FenveviaAddressInfo clone = (FenveviaAddressInfo)this.MemberwiseClone();

            clone.Envelope = Envelope != null ? Envelope.DeepCopy() : null;
            // MemberwiseClone shares the array, so it is copied here. ModifyPostCode on the clone
            // then leaves this object unchanged.
            clone.m_asAddress = new string[NumLines];
            Array.Copy(m_asAddress, clone.m_asAddress, NumLines);

            return clone;
        }

        /// <summary>
        /// Update Postcode explicitly
        /// </summary>
        /// <param name="_sNewPostCode"></param>
        public void ModifyPostCode(string _sNewPostCode)
        {
            if (m_asAddress.Length > 0)
            {
                // Only the latest replaced postcode is kept. On an empty address this does
                // nothing.
                FormerPostCode = m_asAddress[m_asAddress.Length - 1];
                m_asAddress[m_asAddress.Length - 1] = _sNewPostCode; // only valid after clipping of oversize strings
            }
        }

        /// <summary>
        /// If we're going to accept address lines with commas strewn throughout then we're going to duplicate a lot
        /// </summary>
        /// <param name="_asInputLines"></param>
        /// <returns></returns>
        public string[] RemoveDuplicateLines(string[] _asInputLines)
        {
            List<string> lNewLines = new List<string>();

            foreach (string sCand in _asInputLines)
            {
                // Keeps the first occurrence and preserves the order.
                if (!lNewLines.Has(sCand))
                {
                    lNewLines.Add(sCand);
                }
            }
            return lNewLines.ToArray();
        }

        public override string ToString()
        {
            return ToString(ToStringSeparator);
        }

        /// <summary>
        /// Outputs object as a string splitting records by the given _sFmt separator.
        /// special modes: -1 for all but record 1, -P for all but PostCode
        /// </summary>
        public string ToString(string _sFmt)
        {
            if (_sFmt == "-1")
            {
                if (m_asAddress.Length > 0)
                {
                    // A 1-line address gives "".
                    return String.Join(ToStringSeparator, m_asAddress, 1, m_asAddress.Length - 1);
                }
                return "";
            }
            else if (_sFmt == "-P")
            {
                if (m_asAddress.Length > 0)
                {
                    return String.Join(ToStringSeparator, m_asAddress, 0, m_asAddress.Length - 1);
                }
                return "";
            }
            else if (_sFmt == "BR-P")
            {
                if (m_asAddress.Length > 0)
                {
                    return String.Join("<br />", m_asAddress, 0, m_asAddress.Length - 1);
                }
                return "";
            }
            else if (_sFmt=="CSV")
            {
                // Every line except the postcode is quoted, then commas pad the row so the
                // unquoted postcode lands in field 8 for up to 7 lines. For example, a, b, c, PC
                // gives "a","b","c",,,,,PC.
                int i = 0;
                string result = "";

                for (i = 0; i < m_asAddress.Length-1; i++)
                {
                    result = result + "\"" + m_asAddress[i] + "\",";
                }
                i++;
                for (; i < 7; i++)
                {
                    result += ",";
                }
                result = result + "," + PostCode;

                return result;
            }
            else if (_sFmt=="VAL")
            {
                return ToString("CSV") + "," + SSC + " " + Zone + "," + DPS.Left(2);
            }

            // Any other value is used as the separator. ToString() uses "\n".
            return String.Join(_sFmt, m_asAddress);
        }

        /// <summary>
        /// Stamps a barcode, UID, and the actual address fields themselves onto a PDF at the desired coordinates.
        /// </summary>
        /// <param name="_PdfCB">actual content streawm being drawn, NULL for a simulated run</param>
        /// <param name="_PI">PDF's paper, to transform user to PDF's references</param>
        /// <param name="_Barcode">Mailmark is the most advanced</param>
        /// <param name="_LetterID">UID is the shortest code</param>
        /// <param name="_cMmClass">Big or Small envelope, different barcode from Envelope[].Rate</param>
        /// <param name="_bDrawAddress">for testing</param>
        /// <param name="_bDrawSSC">for testing</param>
        /// <param name="_bDrawUID">for testing</param>
        public void StampOntoPdf(PdfContentByte _PdfCB, FenveviaPaperInfo _PI, 
                    bool _bDrawAddress, bool _bDrawSSC, bool _bDrawUID, DbaseUtils.SortBarcode _Barcode, 
                    long _LetterID, char _cMmClass = '9', string _sReplaceSCID = null, bool _bDrawAddressBox=false)
        {
            FenveviaTracer.Trace("(address='{0}', drawSSC={1}, DrawUID={2}, barcode={3}, LetterID={4}, cMmClass={5})", ToString(","), _bDrawSSC, _bDrawUID, _Barcode, _LetterID, _cMmClass);
            // Box falls back to a default rectangle when Envelope is null, so this runs before the
            // null check without failing.
            iTextSharp.text.Rectangle rcStamp = FenveviaPaperInfo.TopRefMmToBottomRefPts(this.Box, _PI);

            if (Envelope == null)
            {
                throw new Exception(Resources.Address_Envelope_Information_Not_Set);
            }
            // The system font folders are registered only when the envelope font is not yet known.
            if (!FontFactory.IsRegistered(Envelope.FontName))
            {
                FontFactory.RegisterDirectories();
            }
            BaseFont baseFontAddress = iTextSharp.text.FontFactory.GetFont(Envelope.FontName, BaseFont.CP1252, true, (float)Envelope.FontSize, iTextSharp.text.Font.NORMAL, BaseColor.BLACK).BaseFont;
            if (baseFontAddress == null)
            {
                // on Win2003 server incompatibilities, just make something up
                baseFontAddress = BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("windir") + "\\Fonts\\arial.ttf", BaseFont.CP1252, true);
            }
            // For example, a 10pt font steps 10.5pt per line.
            float fontH = Envelope.FontSize * 1.05f; // define vertical output steps to be bigger than point size so we don't have to worry about ascenders/descenders etc
       
            // draw address first, as a background, if insert printing we'll overdraw this whiteout
            float baseMarginSize = 8.0f; // 8mm indicated on white acorn 1 templates
            if (_bDrawAddress)
            {
                // The white fill covers whatever page content lies under the box before the text
                // is drawn.
                _PdfCB.SetColorFill(BaseColor.WHITE);
                _PdfCB.RoundRectangle(rcStamp.Left, rcStamp.Bottom, rcStamp.Width, rcStamp.Height, baseMarginSize);
                _PdfCB.Fill();
                _PdfCB.SetColorFill(BaseColor.BLACK);
            }
            try
            {
                // The grey box and its caption are optional; a failure is logged and drawing goes
                // on.
                if(_bDrawAddressBox)
                {
                    _PdfCB.SetColorStroke(BaseColor.GRAY);
                    _PdfCB.RoundRectangle(rcStamp.Left - 1f, rcStamp.Bottom - 1f, rcStamp.Width + 2, rcStamp.Height + 2, baseMarginSize);
                    _PdfCB.Stroke();                
                }
            }catch(Exception e)
            {
                FenveviaTracer.Error(e);
                // it's OK if this fails
            }
            try
            {
                _PdfCB.BeginText();
                try
                {
                    if(_bDrawAddressBox)
                    {
                        _PdfCB.SetColorFill(BaseColor.GRAY);
                        _PdfCB.SetFontAndSize(baseFontAddress, 6);
                        _PdfCB.SetTextMatrix(rcStamp.Left + baseMarginSize, rcStamp.Top + 2);
                        _PdfCB.ShowText(Resources.Address_Grey_Box_Not_Appear_Final_Letter);
                    }
                }catch(Exception e){
                    FenveviaTracer.Error(e);
                    // OK if this fails.
                }
                _PdfCB.SetFontAndSize(baseFontAddress, (float)(Envelope.FontSize));
                _PdfCB.SetColorFill(BaseColor.BLACK);

                if (_bDrawAddress)
                {
                    DrawAddress(_PdfCB, rcStamp, fontH);
                }
                if (_bDrawSSC)
                {
                    DrawSSC(  _PdfCB, rcStamp, fontH);
                }
            }catch(Exception e)
            {
                FenveviaTracer.Error(e);
            }
            finally 
            {
                // EndText is in finally so the text block is always closed. Drawing errors above
                // are logged and swallowed, and the barcodes still follow.
                _PdfCB.EndText();
            }

            // we've either inherited sort data or we've guessed it, this doesn't make old old ones match now
            // must restrict font searches to local folder or point at the end of this executable
            if (_Barcode == SortBarcode.CBC || _Barcode == SortBarcode.Both)
            {
                bool bInText = false;
                try
                {
                    // Any failure, a missing custcode.ttf included, is logged and the CBC is
                    // skipped.
                    BaseFont baseFont128 = BaseFont.CreateFont(Path.Combine(ProductSettings.DataFolder, "custcode.ttf"), BaseFont.IDENTITY_H, true);
                    if (baseFont128 != null)
                    {
                        string sCBC = DPS.NotEmpty() ? DPS : "9Z";
                        sCBC = sCBC + PostcoderServices.CalculateCBCCheckDigit(PostCode, sCBC);
                        // Uses "9Z" when there is no DPS, plus a check digit. For example,
                        // postcode "LS1 4AP", DPS "1A" and check digit c give "(LS14AP1Ac)".
                        string sBarStr = "(" + PostCode.Replace(" ", "") + sCBC + ")";

                        float margin = 5.6692f;
                        // Allows 4.2mm per character plus a 2mm margin each side. For example, 11
                        // characters give 46.2mm + 4mm.
                        float rw = (sBarStr.Length * (8.4f / 2) * FenveviaPaperInfo.PT_PER_MM) + (2 * margin);
                        float rh = 10.0f + (3 * margin);
                        _PdfCB.SetColorFill(BaseColor.WHITE);
                        _PdfCB.Rectangle(rcStamp.Left  + FenveviaPaperInfo.Mm2Pt((float)Envelope.CBC_X) - margin, 
                                          rcStamp.Top  - FenveviaPaperInfo.Mm2Pt((float)Envelope.CBC_Y) - rh + 2.8346f, 
                                          rw, rh);
                        _PdfCB.Fill();
                        _PdfCB.SetColorFill(BaseColor.BLACK);

                        _PdfCB.BeginText();
                        bInText = true;
                        _PdfCB.SetFontAndSize(baseFont128, 10.0f);
                        _PdfCB.SetTextMatrix(rcStamp.Left  + FenveviaPaperInfo.Mm2Pt((float)Envelope.CBC_X), 
                                              rcStamp.Top  - FenveviaPaperInfo.Mm2Pt((float)Envelope.CBC_Y) - 10.0f);
                        _PdfCB.ShowText(sBarStr); // has to have RTS
                    }
                }catch(Exception e)
                {
                    FenveviaTracer.Error(e);
                    // IT'S OK NOT TO PRINT
                }
                finally
                {
                    // EndText is called only if BeginText was reached.
                    if (bInText) _PdfCB.EndText();
                }
            }
            if (_Barcode == SortBarcode.Mailmark || _Barcode == SortBarcode.Both)
            {
                // InitialiseMailmarkString must have run first, or this is null.
                string sMailmark = MailmarkString;

                // We can force the use of a custom Mailing Company ID 
                if (_sReplaceSCID.NotEmpty())
                {
                    // This assumes the SCID takes 7 characters, positions 7-13, after "JGB 01" and
                    // the class marker. A replacement of another length shifts every later field.
                    sMailmark = sMailmark.Left(7) + _sReplaceSCID + sMailmark.Substring(14);
                }

                // For example, ID 1234 becomes "0000001234", giving UID "0001234" and custom
                // "000".
                string sUID = _LetterID.ToString().PadLeft(10, '0');
                sMailmark = sMailmark.Replace(MAILMARK_UID_MARKER, sUID.Right(7));
                sMailmark = sMailmark.Replace(MAILMARK_CUSTOM_MARKER, sUID.Left(3));
                // For example, "LS1 4AP" with DPS "1A" gives "LS14AP1A", padded to 9 characters
                // with one space.
                string sPostCode = PostCode.Replace(" ", "").Left(7) + (DPS.NotEmpty() ? DPS.Left(2) : "9Z");
                sPostCode = sPostCode.PadRight(9);
                // Every '#' in the string is replaced, including any that come from configured
                // values.
                sMailmark = sMailmark.Replace(FenveviaAddressInfo.MAILMARK_CLASS_MARKER, _cMmClass);
                sMailmark = sMailmark.Replace(FenveviaAddressInfo.MAILMARK_POSTCODE_MARKER, sPostCode);

                BarcodeDatamatrix barcode = new BarcodeDatamatrix();
                // Uses C40 encoding at a fixed 24x24 size. If no image results, the failure is
                // logged and no Mailmark is drawn.
                barcode.Options = BarcodeDatamatrix.DM_C40;
                barcode.Width = 24; // doesn't imply area but consistent print
                barcode.Height = 24;

                // we SHOULD have a square datamatrix 24X24
                barcode.Generate(sMailmark);

                iTextSharp.text.Image img = barcode.CreateImage();
                if (img != null)
                {
                    img.ScalePercent(160);
                    img.SetAbsolutePosition(0, 0);

                    // Mailmark must have spaces around the datamatrix else the postcode will not be found
                    float margin = 2.8346f;
                    _PdfCB.SetColorFill(BaseColor.WHITE);
                    _PdfCB.Rectangle(rcStamp.Left + FenveviaPaperInfo.Mm2Pt((float)Envelope.MM_X) - margin,
                                  rcStamp.Top - FenveviaPaperInfo.Mm2Pt((float)Envelope.MM_Y) - img.ScaledHeight - margin,
                                  img.ScaledWidth + (2 * margin), img.ScaledHeight + (2 * margin));
                    _PdfCB.Fill();
                    _PdfCB.SetColorFill(BaseColor.BLACK);

                    PdfTemplate template = _PdfCB.CreateTemplate(img.ScaledWidth, img.ScaledHeight);
                    template.AddImage(img);
                    _PdfCB.AddTemplate(template, rcStamp.Left + FenveviaPaperInfo.Mm2Pt((float)Envelope.MM_X),
                                              rcStamp.Top - FenveviaPaperInfo.Mm2Pt((float)Envelope.MM_Y) - img.ScaledHeight);
                }
                else
                {
                    FenveviaTracer.Error("() - barcode.CreateImage() failed from mailmark string '{0}'", sMailmark);
                }
            }
            if (_bDrawUID)
            {
                // The UID is drawn last, so its white backing covers anything drawn earlier in
                // that area.
                DrawUID(_PdfCB, _LetterID, rcStamp);
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Mailmark
        /// http://www.royalmail.com/portal/rm/content1?catId=400069&mediaId=71800079
        /// </summary>
        public static string MailmarkString { get; protected set; }

        /// <summary>
        /// The Mailmark INcludes the HubSiteID, against which the FLOC/FPTE must be synchronised before handover
        /// </summary>
        public static string OriginatingServerID { get; protected set; }

        /// <summary>
        /// Pre-prepare constant part of the mailmark string.
        /// </summary>
        public static void InitialiseMailmarkString()
        {
            try
            {
                FenveviaConfigSettings PrefAndAppSet = new FenveviaConfigSettings(null);
                // Uses the first two characters of the server ID plus "00". Character 0 goes after
                // the SCID in the Mailmark and character 1 goes before "VK".
                FenveviaAddressInfo.OriginatingServerID = PrefAndAppSet[FenveviaConfigSettings.SERVER_ID].Left(2)+"00";
                // The layout is "JGB 01", class, SCID, server character, 7 UID, 9 postcode, "0",
                // RTS without spaces padded to 7, six spaces, 3 custom, server character, "VK". A
                // missing setting is logged and rethrown.
                FenveviaAddressInfo.MailmarkString = "JGB 01" + MAILMARK_CLASS_MARKER + PrefAndAppSet["Mailmark SCID"]
                                           + OriginatingServerID[0]+MAILMARK_UID_MARKER+MAILMARK_POSTCODE_MARKER+"0" + PrefAndAppSet["Mailmark RTS"].Replace(" ", "").PadRight(7)
                                           + "      " + MAILMARK_CUSTOM_MARKER + OriginatingServerID[1] + "VK";
            }
            catch(Exception ex)
            {
                FenveviaTracer.Error("Not Configured for Mailmark: {0}", ex.ToString());
                throw;
            }
        }
    }
}
