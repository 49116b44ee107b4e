/*
 * Models a letter created through the web front end, adding to FenveviaLetterInfo the parsing of
 * posted form values, building from a template plus an optional uploaded PDF, rendering HTML
 * bodies to PDF, and producing preview and final PDFs with background, attachments and a stamped
 * address. Most rendering methods work on a DeepCopy and return that copy, so the caller's letter
 * keeps its own PdfFileName; CreatePreviewPDF does write EnvelopeID back onto the original.
 * Validation reads the address from PDF metadata or first-page text and checks it through postcode
 * lookups. Submission then moves the file, saves the letter and saves its attachments. Two static
 * methods wrap pre-submit and post-submit calls into an external wrapper DLL found by reflection;
 * both are active only when the configured DLL path setting is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Web.SessionState;
using iTextSharp.text.pdf;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Linq;
using Microsoft.JScript;

namespace Raldator.LibUtils
{

    public class FenveviaWebLetterInfo : FenveviaLetterInfo
    {
        // Form tags.
        public const string FORMTAG_ID = "id";
        public const string FORMTAG_DELID = "del_id";
        public const string FORMTAG_CSVFILE = "csv";
        public const string FORMTAG_STATUS = "status";
        public const string FORMTAG_OUTPUTID = "outputID";
        public const string FORMTAG_EMAIL = "email";
        public const string FORMTAG_POST = "post";
        public const string FORMTAG_ATTACHMENTS = "inserts";
        public const string FORMTAG_TEMPLID = "tp";
        public const string FORMTAG_TEMPLNAME = "tpname";
        public const string FORMTAG_NAME = "name";
        public const string FORMTAG_CUSTOMFILE = "custpdffile";
        public const string FORMTAG_ADDRESS = "ad";
        public const string FORMTAG_BODY = "bdy";
        public const string FORMTAG_BACKGROUND = "bg";
        public const string FORMTAG_PAPER = "paper";
        public const string FORMTAG_ENVELOPE = "env";
        public const string FORMTAG_ENVINFO = "evi";
        /// <summary>
        /// Marker placed in custom attachment file names: MakeCustomFilenameFromFilename adds it
        /// with a timestamp and user ID, and MakeFilenameFromCustomFilename strips it again.
        /// </summary>
        public const string CustomPrefix = "customAttachment_";
        public const string CsvFileIdentifier = "[CSV File]";

        /// <summary>
        /// Asks the external wrapper whether a letter can be paid for before submission, and throws
        /// when it answers no. It first counts physical sheets, then builds a product code. For a
        /// single address it calls printRequest with a country; for a mail-merge file it calls
        /// printRequestMultiple with base64 CSV data. When address data is given for a CSV letter,
        /// it is sent in place of the stored CSV file.
        /// </summary>
        public static void PreSubmitValidation(FenveviaWebLetterInfo wli, FenveviaDatabase _dBase, byte[] _LetterData, byte[] _AddressData)
        {
            FenveviaTracer.Trace("()");
            try
            {
                FenveviaConfigSettings lSettings = new FenveviaConfigSettings(null);
                string lsDllPath = lSettings["CityPostDLLPath"];
                string lsProductCode = "";
                string lsCountry = "";
                string lsAddressData = "";
                bool lSuccess = true;
                System.Type lWrapperType = null;
                MethodInfo lMethod = null;
                int lSheets = 0;
                // An empty DLL path skips everything below, including the sheet count, so the
                // method returns without calling the wrapper.
                if (MyExtensions.NotEmpty(lsDllPath))
                {
                    // The CSV path needs uploaded address data, the CSV marker in the postcode,
                    // and an HTML or PDF letter; anything else is priced as a single letter
                    // through the else branch.
                    if (_AddressData != null && wli.HasCsvFile && (wli.Type == DbaseUtils.LetterTypes.HTML || wli.Type == DbaseUtils.LetterTypes.PDF))
                    {
                        if (_LetterData != null)
                        {
                            // Works on a copy with its own PDF, so loading page data leaves the
                            // caller's letter untouched.
                            FenveviaWebLetterInfo lCopy = wli.DeepCopy(true);
                            lCopy.LoadFromPdfFile(true, _dBase);
                            // Cards count one sheet per page. Otherwise duplex halves the pages,
                            // rounding up: 5 duplex pages give (5 + 1) / 2 = 3 sheets, while 5
                            // simplex pages give 5.
                            if (lCopy.Paper.IsCard) lSheets = lCopy.Pages;
                            else lSheets = lCopy.Simplex ? lCopy.Pages : (lCopy.Pages + 1) / 2;
                            lsAddressData = System.Convert.ToBase64String(_AddressData);
                        }
                        else
                        {
                            // With no uploaded letter, a throwaway address lets the preview render
                            // and stamp, so RequiredSheets can be measured; the organisation's own
                            // left indent is applied before rendering.
                            FenveviaWebLetterInfo lCopy = wli.DeepCopy(true);
                            lCopy.Address = new FenveviaAddressInfo("Dummy Address,Address1,Address2,City,TA1 1JJ", 0, "", "");
                            FenveviaOrganisationInfo lOrg = new FenveviaOrganisationInfo(wli.OrganisationID);
                            lOrg.LoadFromDbase(_dBase, false);
                            lCopy.LeftIndent = lOrg.LetterIndent;
                            FenveviaWebLetterInfo lPreview = lCopy.CreatePreviewPDF();
                            lSheets = lPreview.RequiredSheets;
                            lsAddressData = System.Convert.ToBase64String(_AddressData);
                            // The preview file, and for PDF letters the copy's PdfFileName, are
                            // deleted once the sheet count has been taken.
                            if (wli.Type == DbaseUtils.LetterTypes.PDF) File.Delete(lCopy.PdfFileName);
                            File.Delete(lPreview.PdfFileName);
                        }
                    }
                    else
                    {
                        // Without an address, the PDF is read and validated against the letter's
                        // template, which fills Address from metadata or page text. Both ignore
                        // flags are set, so SSC/DPS lookup failures and addresses on later pages
                        // are not raised here.
                        if (wli.Address == null)
                        {
                            FenveviaTemplateInfo lTPI = new FenveviaTemplateInfo(wli.TemplateID, wli.OrganisationID);
                            lTPI.LoadFromDbase(false);
                            wli.LoadAndValidatePdfFile(wli.OrganisationID, lTPI, true, true, _dBase);
                        }
                        // From here wli refers to the preview copy, so Paper, Colour, Address and
                        // HasCsvFile below are read from it rather than from the caller's object.
                        wli = wli.CreatePreviewPDF();
                        lSheets = wli.Paper.IsCard ? wli.Pages : wli.RequiredSheets;
                    }

                    // LoadDLL returns the wrapper instance and fills lWrapperType through the ref
                    // argument. Methods are looked up on that type; a null instance skips the
                    // invoke, so lSuccess stays true.
                    object lWrapper = LoadExternalDLL.LoadDLL(lsDllPath, "CityPostAPI.CityPostAPIWrapper", "ReturnCityPostAPIWrapper", ref lWrapperType);
                    // The product code is sheets, a kind letter and a trailing 1: a 3-sheet colour
                    // letter gives "3_C_1", black and white gives "3_B_1", and a 2-page card gives
                    // "2_PC_1".
                    lsProductCode = string.Format("{0}_{1}_{2}", lSheets, wli.Paper.IsCard ? "PC" : (wli.Colour ? "C" : "B"), 1);
                    FenveviaTracer.Trace("() - Product code calculated as: {0}", lsProductCode);
                    if (!wli.HasCsvFile)
                    {
                        lMethod = lWrapperType.GetMethod("printRequest");
                        lsCountry = wli.Address.PostCode;
                        if (MyExtensions.IsEmpty(lsCountry))
                        {
                            // With no postcode, the country is taken from the last non-empty
                            // address line, scanning from index NumLines down to 0.
                            for (int i = wli.Address.NumLines; i >= 0; i--)
                            {
                                if (!MyExtensions.IsEmpty(wli.Address[i]))
                                {
                                    lsCountry = wli.Address[i];
                                    break;
                                }
                            }
                        }
                        FenveviaTracer.Trace("() - Country located: {0}", lsCountry);
                        if (lWrapper != null)
                        {
                            FenveviaTracer.Trace("() - Preparing to make a call to CityPost printRequest function");
                            // The wrapper's reply is turned into a string and judged by the helper
                            // below.
                            lSuccess = identifySuccessFromCityPostJson_PT(lMethod.Invoke(lWrapper, new object[] { lsProductCode, lsCountry }).ToString());
                        }
                    }
                    else
                    {
                        lMethod = lWrapperType.GetMethod("printRequestMultiple");
                        // Without uploaded data, the stored mail-merge file is read as base64; it
                        // is named after the letter ID inside the CSV folder.
                        if (MyExtensions.IsEmpty(lsAddressData)) lsAddressData = Utils.GetFileAsBase64String(wli.GetCsvFileName(ProductSettings.CSVFilesFolder));
                        if (lWrapper != null)
                        {
                            FenveviaTracer.Trace("() - Preparing to make a call to CityPost printRequestMultiple function");
                            lSuccess = identifySuccessFromCityPostJson_PT(lMethod.Invoke(lWrapper, new object[] { lsProductCode, lsAddressData }).ToString());
                        }
                    }
                    // A negative answer surfaces as the insufficient-funds resource message, which
                    // the catch below rethrows.
                    if (!lSuccess) throw new Exception(Properties.Resources.Custom_XX_Insufficient_Funds);
                }
            }
            catch (Exception _e)
            {
                FenveviaTracer.Error(_e);
                // When the address has no lines, any failure is reported instead as too few
                // address lines, quoting the configured minimum (default 2).
                if (wli.Address.NumLines < 1)
                {
                    int iMinLines = new FenveviaConfigSettings(null).GetInt("Minimum lines of address", 2);
                    throw new Exception(string.Format(Properties.Resources.WebLetter_Not_Enough_Address_Lines, wli.Address.NumLines, iMinLines));
                }
                // Rethrows as a plain Exception with the original message and inner exception, so
                // callers see neither the original exception type nor its stack.
                throw new Exception(_e.Message, _e.InnerException);
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Treats the reply as success when its text contains the substring "true" anywhere; the
        /// text is not parsed as JSON.
        /// </summary>
        private static bool identifySuccessFromCityPostJson_PT(string _sJson)
        {
            FenveviaTracer.Trace(_sJson);
            bool lResult = _sJson.IndexOf("true") > -1;
            FenveviaTracer.Trace("() - returns {0}", lResult);
            return lResult;
        }

        /// <summary>
        /// Reports a submitted letter to the external wrapper. For a single address it calls
        /// printSuccess, stores the returned route and provider on the address and resaves the
        /// letter; for mail-merge letters it calls printSuccessMultiple with the CSV file. Errors
        /// do not reach the caller: they are logged and, when an admin address resource is set,
        /// e-mailed with the letter and sending user IDs.
        /// </summary>
        public static void PostSubmitAction(FenveviaWebLetterInfo wli)
        {
            FenveviaTracer.Trace("()");
            FenveviaDatabase lDBase = null;
            try
            {
                try
                {
                    FenveviaConfigSettings lSettings = new FenveviaConfigSettings(null);
                    string lsDllPath = lSettings["CityPostDLLPath"];
                    string lsProductCode = "";
                    string lsAddress = "";
                    string lsCsvData = "";
                    bool lSuccess = true;
                    System.Type lWrapperType = null;
                    MethodInfo lMethod = null;
                    // The connection opened here is closed in the outer finally block.
                    lDBase = FenveviaDatabase.Open();
                    if (MyExtensions.NotEmpty(lsDllPath))
                    {
                        // A fresh preview is rendered here only to count pages and sheets for the
                        // product code.
                        FenveviaWebLetterInfo lPreview = wli.CreatePreviewPDF();
                        object lWrapper = LoadExternalDLL.LoadDLL(lsDllPath, "CityPostAPI.CityPostAPIWrapper", "ReturnCityPostAPIWrapper", ref lWrapperType);
                        // Same code format as PreSubmitValidation, but non-card sheets come from
                        // the preview's RequiredSheets rather than from page arithmetic.
                        lsProductCode = string.Format("{0}_{1}_{2}", lPreview.Paper.IsCard ? lPreview.Pages : lPreview.RequiredSheets, lPreview.Paper.IsCard ? "PC" : (lPreview.Colour ? "C" : "B"), 1);
                        FenveviaTracer.Trace("() - Product code calculated as: {0}", lsProductCode);
                        if (!wli.HasCsvFile)
                        {
                            lMethod = lWrapperType.GetMethod("printSuccess");
                            // The address lines are joined with commas and trailing commas are
                            // trimmed; the result is sent as base64 of its UTF-8 bytes.
                            byte[] lAddressBytes = Encoding.UTF8.GetBytes(wli.Address.ToString(",").TrimEnd(','));
                            lsAddress = System.Convert.ToBase64String(lAddressBytes);
                            // The last-line fallback runs only when the encoded address comes out
                            // empty.
                            if (MyExtensions.IsEmpty(lsAddress))
                            {
                                for (int i = wli.Address.NumLines; i >= 0; i--)
                                {
                                    if (MyExtensions.NotEmpty(wli.Address[i]))
                                    {
                                        lsAddress = wli.Address[i];
                                        break;
                                    }
                                }
                            }
                            FenveviaTracer.Trace("Country located: {0}", lsAddress);
                            if (lWrapper != null)
                            {
                                FenveviaTracer.Trace("() - Preparing to make a call to CityPost printSuccess function");
                                // printSuccess returns a string dictionary rather than text. The
                                // cast throws if the wrapper returns another type, which lands in
                                // the catch below.
                                Dictionary<string, string> lResult = (Dictionary<string, string>)lMethod.Invoke(lWrapper, new object[] { lsProductCode, lsAddress, wli.ID.ToString() });
                                string lsResult = MyExtensions.SimpleSerialise(lResult);
                                FenveviaTracer.Trace("() - " + lsResult);
                                string lsRoute = "";
                                string lsProvider = "";
                                // TryGetValue sets the out value to null when a key is missing, so
                                // a reply without Route or Provider leaves DPS or SSC null.
                                lResult.TryGetValue("Route", out lsRoute);
                                lResult.TryGetValue("Provider", out lsProvider);
                                wli.Address.SSC = lsProvider;
                                wli.Address.DPS = lsRoute;
                                // Resaved under Administrator status so the new SSC and DPS values
                                // are stored on the letter.
                                wli.SaveToDbase(DbaseUtils.UserStatus.Administrator, lDBase, false);
                            }
                        }
                        else
                        {
                            lMethod = lWrapperType.GetMethod("printSuccessMultiple");
                            lsCsvData = Utils.GetFileAsBase64String(wli.GetCsvFileName(ProductSettings.CSVFilesFolder));
                            if (lWrapper != null)
                            {
                                FenveviaTracer.Trace("() - Preparing to make a call to CityPost printSuccessMultiple function");
                                lSuccess = identifySuccessFromCityPostJson_PT(lMethod.Invoke(lWrapper, new object[] { lsProductCode, lsCsvData, wli.ID.ToString() }).ToString());
                            }
                        }
                        // The single-address branch leaves lSuccess true, so only a false
                        // printSuccessMultiple reply raises this.
                        if (!lSuccess) throw new Exception("CityPost printSuccess error");
                    }
                }
                catch (Exception _e)
                {
                    FenveviaTracer.Error(_e);
                    // Failures are reported by e-mail instead of being rethrown, so the caller
                    // sees no exception from this method.
                    if (!MyExtensions.IsEmpty(Properties.Resources.Admin_Email_Address))
                    {
                        EmailSender lSender = new EmailSender();
                        lSender.Send(Properties.Resources.Admin_Email_Address, Properties.Resources.Custom_XX_Payment_Email_Title, Properties.Resources.Custom_XX_Payment_Email_Description_1 + wli.ID.ToString() + " " + Properties.Resources.Custom_XX_Payment_Email_Description_2 + wli.SendingUserID.ToString() + " Exception: " + _e.Message);
                    }
                }
            }
            finally
            {
                // Closes the connection only when it is not already closed.
                if (lDBase.Connection.State != ConnectionState.Closed) FenveviaDatabase.Close(lDBase);
            }
            FenveviaTracer.Trace("() - return");
        }

        // Constructors.
        public FenveviaWebLetterInfo (string _sPdfFileName, Int32 _UserID, Int32 _OrgID) : base(_sPdfFileName, _OrgID)
        {
            // Wraps a PDF already on disk; the left indent of 10 is the same as in the other
            // constructors.
            this.Type = DbaseUtils.LetterTypes.PDF;
            this.SendingUserID = _UserID;
            this.LeftIndent = 10;
        }

        /// <summary>
        /// Creates an instance from either a supplied PDF file, or from the details of the template. 
        /// </summary>
        /// <param name="_LetterData">Contents of PDF file - if null then the HTML body of the template will be used.</param>
        /// <param name="_TPI">Template information used to lod HTML body.</param>
        /// <param name="_UserID">Posting user ID.</param>
        /// <param name="_OrgID">Organisation ID under which to post.</param>
        public FenveviaWebLetterInfo(byte[] _LetterData, FenveviaTemplateInfo _TPI, Int32 _PostFlags, Int32 _Supplements, Int32 _UserID, Int32 _OrgID) 
            : base("", _OrgID)
        {
            FenveviaTracer.Trace("(TPI=[{0}], PostFlags={1}, Supplements={2}, UserID={3}, OrgID={4})", _TPI.Title, _PostFlags, _Supplements, _UserID, _OrgID);
            // This default is replaced in both branches below: HTML letters take the template's
            // paper, and uploaded PDFs take the size read from the file.
            FenveviaPaperInfo lPaper = new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait);
            if (_LetterData == null)
            {
                // string.Copy gives this letter its own string instance of the template body.
                base.Body = string.Copy(_TPI.Body);
                Type = DbaseUtils.LetterTypes.HTML;
                lPaper = _TPI.Paper;
            }
            else 
            {
                // The uploaded bytes are written to a new local temp PDF, which becomes this
                // letter's file; the paper size is then read from that file.
                PdfFileName = Utils.GetLocalTempFileName(".pdf");
                Type = DbaseUtils.LetterTypes.PDF;
                MemoryStream lMS = new MemoryStream(_LetterData);
                FileStream lFS = new FileStream(PdfFileName, FileMode.Create);
                lMS.WriteTo(lFS);
                lMS.Close();
                lFS.Close();
                lFS.Dispose();
                lPaper = FenveviaPaperInfo.GetPaperSizeFromPdfFile(PdfFileName);
            }
            this.SendingUserID = _UserID;
            this.TemplateID = _TPI.ID;
            this.Supplements = _Supplements;
            // Flags start from the paper's flags. They gain Scheduled from the template, and the
            // second letter flag when either the posting flags or the template ask for it;
            // combining with OR means neither source clears the other.
            this.m_Flags = lPaper.GetPaperFlags();
            this.m_Flags |= (_TPI.Scheduled) ? (int)DbaseUtils.LetterFlags.Scheduled : 0;
            this.m_Flags |= (_PostFlags.HasFlag(DbaseUtils.PostingFlags.Documentum)) ? (int)DbaseUtils.LetterFlags.Documentum : 0;
            this.m_Flags |= (_TPI.Documentum) ? (int)DbaseUtils.LetterFlags.Documentum : 0;
            // First class, colour and simplex come straight from the posting flags.
            this.FirstClass = _PostFlags.HasFlag(DbaseUtils.PostingFlags.FirstClass);
            this.Colour = _PostFlags.HasFlag(DbaseUtils.PostingFlags.Colour);
            this.Simplex = _PostFlags.HasFlag(DbaseUtils.PostingFlags.Simplex);
            this.LeftIndent = 10;
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Starts every field from an empty A4 portrait HTML letter with a blank address, so later
        /// steps such as the form constructor only overwrite what they receive.
        /// </summary>
        public FenveviaWebLetterInfo (long _LetterID, Int32 _OrgID, Int32 _UserID)
            : base(_LetterID, _OrgID)
        {
            this.SendingUserID = _UserID;
            this.Type = DbaseUtils.LetterTypes.HTML;
            this.Name = "";
            this.Body = "";
            this.CachePath = "";
            this.RecipientEmailAddress = "";
            this.CustomPdfName = "";
            this.Address = new FenveviaAddressInfo("" , 0, "", "");  // Maintains reference integrity with Email field returned from db.
            this.Paper = new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait);
            this.Post = true;
            this.BackgroundID = 0;
            this.EnvelopeID = 0;
            LeftIndent = 10;
        }

        /// <summary>
        /// Builds a letter from posted form values keyed by the FORMTAG constants, starting from
        /// the ID-0 defaults with organisation and user IDs taken from the session (defaults 1 and
        /// 0). Unknown keys are ignored. A bad paper value makes Int32.Parse throw, which is logged
        /// and rethrown.
        /// </summary>
        public FenveviaWebLetterInfo(SortedList<string, string> _PageValues, HttpSessionState _Session)  : this(0, _Session.SafeInt("OrganisationID", 1), HttpContext.Current.Session.SafeInt("UserID", 0))
        {
            FenveviaTracer.Trace("(PageValues.Count={0})", _PageValues != null ? _PageValues.Count.ToString() : "(null)");
            try
            {
                if (_PageValues != null)
                {
                    // SortedList yields keys in sorted order, so "ad" is handled before "evi" and
                    // the address exists when the envelope info is attached.
                    foreach (KeyValuePair<string, string> kvp in _PageValues)
                    {
                        switch (kvp.Key)
                        {
                            case FenveviaWebLetterInfo.FORMTAG_ID: ID = kvp.Value.jsParseInt(); break;
                            case FenveviaWebLetterInfo.FORMTAG_STATUS: Status = (DbaseUtils.LetterStatus)kvp.Value.jsParseInt(); break;
                            // setPostOptions also sets UseAsBackground, which is read after the
                            // loop.
                            case FenveviaWebLetterInfo.FORMTAG_POST: setPostOptions(kvp.Value); break;
                            case FenveviaWebLetterInfo.FORMTAG_ATTACHMENTS: SetAttachments(kvp.Value); break;
                            case FenveviaWebLetterInfo.FORMTAG_TEMPLID: TemplateID = kvp.Value.jsParseInt(); break;
                            case FenveviaWebLetterInfo.FORMTAG_TEMPLNAME: TemplateName = kvp.Value; break;
                            case FenveviaWebLetterInfo.FORMTAG_PAPER: Paper = new FenveviaPaperInfo(Int32.Parse(kvp.Value)); break;
                            case FenveviaWebLetterInfo.FORMTAG_EMAIL: RecipientEmailAddress = kvp.Value; break;
                            case FenveviaWebLetterInfo.FORMTAG_NAME: Name = kvp.Value; break;
                            case FenveviaWebLetterInfo.FORMTAG_CUSTOMFILE:
                                // A custom upload is taken from the temporary attachments folder
                                // and inserted first; CustomPdfName keeps the name with the custom
                                // prefix stripped.
                                SetAttachments(kvp.Value, _bCustom: true);
                                CustomPdfName = MakeFilenameFromCustomFilename(_sFile: kvp.Value, _UserID: this.SendingUserID);
                                break;
                            // The address arrives URI-escaped and the body JavaScript-escaped, so
                            // each uses the matching decoder: Uri.UnescapeDataString and the
                            // JScript unescape.
                            case FenveviaWebLetterInfo.FORMTAG_ADDRESS: Address = new FenveviaAddressInfo(Uri.UnescapeDataString(kvp.Value), 0, "", ""); break;
                            case FenveviaWebLetterInfo.FORMTAG_BODY: Body = GlobalObject.unescape(kvp.Value); break;
                            case FenveviaWebLetterInfo.FORMTAG_BACKGROUND: BackgroundID = kvp.Value.jsParseInt(); break;
                            case FenveviaWebLetterInfo.FORMTAG_ENVELOPE: EnvelopeID = kvp.Value.jsParseInt(); break;
                            case FenveviaWebLetterInfo.FORMTAG_ENVINFO:
                                if (Address != null) Address.Envelope = new FenveviaEnvelopeInfo(kvp.Value, OrganisationID);
                                break;
                        }
                    }
                }
                // The background option applies only when the first attachment is a custom PDF. It
                // is moved onto that attachment, then cleared on the letter whether or not it was
                // transferred.
                if (this.UseAsBackground && this.Attachments.Count > 0 && MyExtensions.NotEmpty(this.CustomPdfName)) this.Attachments[0].UseAsBackground = true;
                this.UseAsBackground = false;
                // The template's paper is copied in only when Paper is still null and a template
                // is named.
                if (this.Paper == null && TemplateID != 0)
                {
                    FenveviaTemplateInfo lTPI = new FenveviaTemplateInfo(this.TemplateID, this.OrganisationID);
                    if (lTPI != null)
                    {
                        lTPI.LoadFromDbase(false);
                        this.Paper = new FenveviaPaperInfo(lTPI.Paper.Size, lTPI.Paper.Orientation);
                    }
                }
                this.LeftIndent = 10;
            }
            catch (Exception _e) { FenveviaTracer.Error(_e); throw; }
            FenveviaTracer.Trace("() - return");
        }

        // Properties
        public bool Post { get; protected set; }
        /// <summary>
        /// A letter is a mail-merge letter when its address postcode matches the "[CSV FILE]"
        /// marker; Address must be non-null.
        /// </summary>
        public bool HasCsvFile
        {
            get { return this.Address.PostCode.Is("[CSV FILE]"); }
        }
        /// <summary>
        /// The file is named after the letter ID: ID 1234 gives "1234.csv" inside the given folder.
        /// </summary>
        public string GetCsvFileName(string _sPath)
        {
            return Path.Combine(_sPath, this.ID.ToString() + ".csv");
        }
        public string CustomPdfName { get; set; }
        /// <summary>
        /// True once a custom PDF name is set, which the form constructor and LoadAllFromDbase do
        /// when the first attachment is the custom upload.
        /// </summary>
        public bool FirstAttachmentIsCustomPdf { get { return MyExtensions.NotEmpty(this.CustomPdfName); } }
        public Int32 BackgroundID { get; set; }
        public Int32 EnvelopeID { get; protected set; }
        public Int32 LeftIndent { get; set; }

        /// <summary>
        /// MemberwiseClone copies the fields shallowly. deepCopyAdditional then completes the copy,
        /// with the flag deciding whether the PDF file is copied as well.
        /// </summary>
        public FenveviaWebLetterInfo DeepCopy(bool _bCopyPdfFile = false)
        {
            FenveviaWebLetterInfo lWLI = (FenveviaWebLetterInfo)this.MemberwiseClone();
            this.deepCopyAdditional(this, lWLI, _bCopyPdfFile);
            return lWLI;
        }


        // Methods
        public FenveviaWebLetterInfo CreatePreviewPDF()
        {
            // Builds a preview copy of the letter: renders or copies the PDF, adds template
            // attachments, merges a background, appends attachments, and stamps the address with
            // marks chosen from the template's output settings.
            FenveviaTracer.Trace("([{0}])", this.ToString());

            FenveviaAddressInfo.InitialiseMailmarkString();

            // Create local pdf file from the body, including template pages and attachments.
            FenveviaTemplateInfo lTPI = null;
            // HTML letters are rendered to a new temp PDF and PDF letters are copied with their
            // file, so the merges below never touch this letter's own file.
            FenveviaWebLetterInfo lWLI = (this.Type == DbaseUtils.LetterTypes.HTML) ? this.CreatePDFFromHtmlBody() : this.DeepCopy(true);

            /// Merge with template pages and/or background.
            if (this.TemplateID != 0)
            {
                lTPI = new FenveviaTemplateInfo(this.TemplateID, OrganisationID);
                lTPI.LoadFromDbase(true);
                // Template attachments follow the letter's own, and SetRequiredSheets is rerun to
                // account for them.
                if (lTPI.Attachments.Count > 0) lWLI.Attachments.AddRange(lTPI.Attachments);
                lWLI.SetRequiredSheets(null);
            }
            FenveviaBackgroundInfo lBGI = null;
            // Background precedence: a first attachment flagged as background wins, then an
            // explicit BackgroundID, then the template's named background.
            if (lWLI.Attachments.Count > 0 && lWLI.Attachments[0].UseAsBackground)
            {
                lBGI = new FenveviaBackgroundInfo(lWLI.Attachments[0].PdfFileName, 0, lWLI.OrganisationID, "", false);
                lBGI.PrintAllPages = true;
            }
            if (lBGI == null)
            {
                if (this.BackgroundID != 0) lBGI = new FenveviaBackgroundInfo(this.BackgroundID, this.OrganisationID);
                else if (lTPI != null)
                {
                    if (!String.IsNullOrEmpty(lTPI.BackgroundName)) lBGI = new FenveviaBackgroundInfo(lTPI.BackgroundName, base.OrganisationID);
                    // EnvelopeID is taken from the template only on this branch, that is, with no
                    // background attachment and no BackgroundID. It is set on this letter, not on
                    // the copy.
                    this.EnvelopeID = lTPI.EnvelopeID;
                }
            }
            if (lBGI != null)
            {
                lBGI.LoadFromDbase();
                string lMergedFile = Utils.GetLocalTempFileName(".pdf");
                // MergeFileWithBackground returns the number of pages it adds, which is added to
                // the page count before the merged file replaces the copy's PDF.
                lWLI.Pages += PdfPrintUtils.MergeFileWithBackground(lMergedFile, lWLI.PdfFileName, lBGI, this.Simplex, lWLI.Supplements);
                lWLI.ReplaceLetterFile(lMergedFile);
            }
            // All of the copy's attachments, including any used as background, are appended after
            // the body.
            if (lWLI.Attachments.Count > 0) lWLI.AppendAttachmentsToFile(lWLI.Attachments.ToArray(), this.Simplex); // Add attchments to end of letter.

            // Stamping opens its own connection, which is closed in finally even if stamping
            // throws.
            if (this.Address != null)
            {
                FenveviaDatabase lDatabase = null;
                try
                {
                    lDatabase = FenveviaDatabase.Open();
                    FenveviaConfigSettings lSettings = new FenveviaConfigSettings(null);
                    bool lDrawAddressBox = false;
                    bool lShowSSC = false;
                    bool lShowUID = false;
                    DbaseUtils.SortBarcode lBarcode = DbaseUtils.SortBarcode.None;
                    // An unsaved letter with no template shows every mark: address box, SSC, UID
                    // and both barcodes.
                    if (this.ID == 0 && lTPI == null)
                    {
                        lDrawAddressBox = true;
                        lShowSSC = true;
                        lShowUID = true;
                        lBarcode = DbaseUtils.SortBarcode.Both;
                    }
                    else if (lTPI != null)
                    {
                        // With a template, the marks follow the letter's output settings. The
                        // address box is forced on for unsaved letters and otherwise read from the
                        // Draw Address Box setting.
                        FenveviaOutputInfo lOI = new FenveviaOutputInfo(this.OutputID);
                        if (this.ID == 0) lDrawAddressBox = true;
                        else lDrawAddressBox = lSettings["Draw Address Box"].IsTrue();
                        lOI.LoadFromDbase(lDatabase);
                        lShowSSC = lOI.PrintSSC;
                        lShowUID = lOI.PrintUID;
                        lBarcode = lOI.MailsortInfo.Barcode;
                        // Letters that are neither Pending nor Queued take the output's envelope;
                        // this also changes EnvelopeID on this letter.
                        if (this.Status != DbaseUtils.LetterStatus.Pending && this.Status != DbaseUtils.LetterStatus.Queued) this.EnvelopeID = lOI.EnvelopeID;
                    }
                    // Saved letters without a template keep the defaults above: no box, SSC, UID
                    // or barcode.
                    lWLI.StampAddress(this.EnvelopeID, lShowSSC, lShowUID, lBarcode, lDatabase, '9', null, lDrawAddressBox);
                }
                finally { FenveviaDatabase.Close(lDatabase); }
            }

            FenveviaTracer.Trace("() - return [{0}]", lWLI.PdfFileName);
            return lWLI;
        }

        /// <summary>
        /// Produces the print copy. It merges the given background unless that background is
        /// preview-only, and passes simplex letters through DulpexifyFile, clearing Simplex on the
        /// copy. It then stamps the address with the given envelope and output settings; attachment
        /// files are not appended. _OI must be non-null whenever an envelope and an address are
        /// present.
        /// </summary>
        public FenveviaWebLetterInfo CreateFinalPDFWithoutAttachmentFiles(FenveviaTemplateInfo _TPI, FenveviaBackgroundInfo _BGI, FenveviaEnvelopeInfo _EVI, FenveviaOutputInfo _OI, string _sReplaceSCID = null)
        {
            FenveviaTracer.Trace("(TPI='{0}', _BGI='{1}', _EVI='{2}', _OI={3})", _TPI, _BGI, _EVI, _OI);
            FenveviaWebLetterInfo lWLI = this.DeepCopy(true);
            // A first attachment flagged as background replaces whatever _BGI was passed in.
            if (this.Attachments.Count > 0 && this.Attachments[0].UseAsBackground)
            {
                _BGI = new FenveviaBackgroundInfo(lWLI.Attachments[0].PdfFileName, 0, lWLI.OrganisationID, "", false);
                _BGI.PrintAllPages = true;
            }
            // Preview-only backgrounds are left out of the final file.
            if (_BGI != null && !_BGI.PreviewOnly)
            {
                string lMergedFile = Utils.GetLocalTempFileName(".pdf");
                lWLI.Pages += PdfPrintUtils.MergeFileWithBackground(lMergedFile, lWLI.PdfFileName, _BGI, this.Simplex, lWLI.Supplements);
                lWLI.ReplaceLetterFile(lMergedFile);
            }
            // After this block the copy is marked duplex, so later handling treats its file as
            // duplex output.
            if (Simplex)
            {
                string lDuplexedFile = Utils.GetLocalTempFileName(".pdf");
                PdfPrintUtils.DulpexifyFile(lDuplexedFile, lWLI.PdfFileName);
                lWLI.ReplaceLetterFile(lDuplexedFile);
                lWLI.Simplex = false;
            }
            if (_EVI != null && this.Address != null)
            {
                FenveviaAddressInfo.InitialiseMailmarkString();
                lWLI.Address.Envelope = _EVI;
                // The envelope is attached to the address directly, with envelope ID 0 and no
                // database passed. The mail class comes from the output's sorting info instead of
                // the fixed value used by the preview.
                lWLI.StampAddress(0, _OI.PrintSSC, _OI.PrintUID, _OI.MailsortInfo.Barcode, null, _OI.MailsortInfo.Class, _sReplaceSCID, false);
            }
            FenveviaTracer.Trace("() - return [{0}]", lWLI.PdfFileName);
            return lWLI;
        }

        /// <summary>
        /// Renders Body to a new temp PDF on a copy made without the PDF file, and returns that
        /// copy marked as PDF with the converter's page count; this letter is unchanged.
        /// </summary>
        public FenveviaWebLetterInfo CreatePDFFromHtmlBody()
        {
            FenveviaTracer.Trace("()");
            FenveviaWebLetterInfo lWLI = this.DeepCopy(false);
            string lFile = Utils.GetLocalTempFileName(".pdf");
            // Paper and LeftIndent come from this letter; the remaining arguments are fixed layout
            // values passed to the converter.
            int lPages = PdfConverter.ConvertHtmlToPdf(Body, lFile, this.Paper, false, LeftIndent, 10f, 5f, 10f, 738f);
            lWLI.Pages = lPages;
            lWLI.PdfFileName = lFile;
            lWLI.Type = DbaseUtils.LetterTypes.PDF;
            FenveviaTracer.Trace("() - return [{0}]", lWLI.PdfFileName);
            return lWLI;
        }

        /// <summary>
        /// Splits a separator-joined list of attachment names and drops the first character of each
        /// entry. Each name is resolved against the organisation's attachments folder, or the
        /// temporary one for custom uploads, and each file inside that folder is added. For
        /// example, entries "xa.pdf" and "yb.pdf" add a.pdf and b.pdf with IncludeOrder 1 and 2.
        /// </summary>
        public void SetAttachments(string _sInserts, bool _bCustom = false)
        {
            string[] lInserts = _sInserts.Split(new char[] { ATTACHMENT_FIELD_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            if (lInserts.Length > 0)
            {
                string lPath = _bCustom ? ProductSettings.GetAttachmentsTempFolder(OrganisationID) : ProductSettings.GetAttachmentsFolder(OrganisationID);
                for (int i = 0; i < lInserts.Length; i++)
                {
                    // Path.Combine returns the second part alone when it is rooted, and ".."
                    // segments survive combining, so the check below rejects names that resolve
                    // outside lPath.
                    string lFile = Path.Combine(lPath, lInserts[i].Substring(1));
                    if (!isInsideFolder(lFile, lPath))
                    {
                        FenveviaTracer.Trace("() - attachment '{0}' ignored, it is outside '{1}'", lInserts[i], lPath);
                        continue;
                    }
                    FenveviaAttachmentInfo lAI = new FenveviaAttachmentInfo(lFile, OrganisationID);
                    // Only PDF attachments have their page data loaded here.
                    if (lAI.Type == DbaseUtils.LetterTypes.PDF) lAI.LoadFromPdfFile(false, null);
                    if (_bCustom)
                    {
                        // Each custom file goes to index 0 with order 0, so several custom entries
                        // end up in reverse order.
                        lAI.IncludeOrder = 0;
                        // Custom attachment must be first in the list.
                        Attachments.Insert(0, lAI);
                    }
                    else
                    {
                        // The order follows the entry's position in the split list, so a skipped
                        // entry leaves a gap in the numbering.
                        lAI.IncludeOrder = i + 1;
                        Attachments.Add(lAI);      // Add attchments to end of letter.
                    }
                }
            }
        }

        /// <summary>
        /// Compares normalised full paths. Both sides go through GetFullPath, which resolves ".."
        /// segments, and the folder gets a trailing separator so "C:\att" does not accept
        /// "C:\attic\x.pdf". An empty folder means the current directory, and the comparison
        /// ignores case.
        /// </summary>
        private static bool isInsideFolder(string _sPath, string _sFolder)
        {
            string lFolder = Path.GetFullPath(string.IsNullOrEmpty(_sFolder) ? "." : _sFolder);
            if (!lFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) lFolder += Path.DirectorySeparatorChar;
            return Path.GetFullPath(_sPath).StartsWith(lFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads positional '0'/'1' flags for post, first class, colour and simplex, plus an
        /// optional fifth for background. For example, "10111" sets Post, Colour, Simplex and
        /// UseAsBackground and clears FirstClass; a value shorter than four characters changes
        /// nothing.
        /// </summary>
        private void setPostOptions(string _sOpts)
        {
            if (_sOpts.Length >= 4)
            {
                this.Post = (_sOpts[0] == '1');
                this.FirstClass = (_sOpts[1] == '1');
                this.Colour = (_sOpts[2] == '1');
                this.Simplex = (_sOpts[3] == '1');
                this.UseAsBackground = (_sOpts.Length > 4 && _sOpts[4] == '1');
            }
        }

        /// <summary>
        /// The letter row is saved first, so ID is set before the attachments are saved.
        /// </summary>
        public void SaveAllToDbase(DbaseUtils.UserStatus _UserStatusID, FenveviaDatabase _dBase, bool _bDontChangeStatus = false)
        {
            FenveviaTracer.Trace("(_UserStatusID={0})", _UserStatusID.ToString());
            this.ID = SaveToDbase(_UserStatusID, _dBase, _bDontChangeStatus);
            SaveAttachmentsToDbase(FirstAttachmentIsCustomPdf, _dBase);
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Restores CustomPdfName when the first stored attachment's path contains the custom
        /// prefix, mirroring the form constructor.
        /// </summary>
        public void LoadAllFromDbase(FenveviaDatabase _dbase)
        {
            LoadFromDbase(_dbase);
            LoadAttachmentsFromDbase(_dbase, false);
            if (Attachments.Count > 0 && Attachments[0].PdfFileName.Has(CustomPrefix))
            {
                this.CustomPdfName = FenveviaWebLetterInfo.MakeFilenameFromCustomFilename(Attachments[0].PdfFileName, this.SendingUserID);
            }
        }

        /// <summary>
        /// Reads the page count and the page-1 size, and checks that every page matches. It then
        /// finds the address: PDF metadata first, then page-1 text inside the envelope's address
        /// box. The address is validated and later pages are checked for further addresses. If the
        /// file does not exist nothing is read, but the details are still marked as loaded.
        /// </summary>
        public void LoadAndValidatePdfFile(Int32 _OrgFlags, FenveviaTemplateInfo _TPI, bool _bIgnoreSSCandDPScheck, bool _bIgnoreOtherPagesCheck, FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace("(_OrgFlags={0}, bIgnoreSSCandDPScheck={1}, bIgnoreOtherPagesCheck={2})", _OrgFlags, _bIgnoreSSCandDPScheck, _bIgnoreOtherPagesCheck);
            if (File.Exists(PdfFileName))
            {
                PdfReader lPR = null;
                try
                {
                    lPR = Utils.CreatePdfReaderFromRandomAccessFileOrArray(PdfFileName, true);
                    // Paper comes from page 1 including its rotation, and CheckAllPageSizes
                    // compares the other pages against it.
                    Pages = lPR.NumberOfPages;
                    Paper = new FenveviaPaperInfo(lPR.GetPageSizeWithRotation(1));
                    CheckAllPageSizes(Paper);
                    if (Address == null)
                    {   // Check PDF metadata for stored address.
                        try
                        {
                            // Metadata is used only when it holds an address of more than two
                            // lines, which brings the stored SSC, DPS and zone with it. Shorter
                            // addresses reset Address to null so text extraction runs instead.
                            string lsAddress = PdfMetaData.Get(lPR, PdfMetaData.KEY_ADDRESS);
                            if (MyExtensions.NotEmpty(lsAddress))
                            {
                                Address = new FenveviaAddressInfo(lsAddress, 0, "", "");
                                if (Address.NumLines > 2)
                                {
                                    Address.SSC = PdfMetaData.Get(lPR, PdfMetaData.KEY_SSC);
                                    Address.DPS = PdfMetaData.Get(lPR, PdfMetaData.KEY_DPS);
                                    string lsZone = PdfMetaData.Get(lPR, PdfMetaData.KEY_ZONE);
                                    // Zone is the first character of the stored value, or a space
                                    // when none is stored.
                                    Address.Zone = MyExtensions.NotEmpty(lsZone) ? lsZone[0] : ' ';
                                }
                                else
                                {
                                    Address = null;
                                }
                            }
                        }
                        catch(Exception _e)
                        {
                            // A metadata read failure is logged at info level only and falls back
                            // to text extraction.
                            FenveviaTracer.Info(_e);
                            Address = null;
                        }
                    }
                    if (Address == null)
                    {   // No address on PDF metadata so get address from PDF contents.
                        // Envelope 1 is used when no template is given, and the template's flag
                        // chooses simple text extraction.
                        int iEnvelopeID = (_TPI != null) ? _TPI.EnvelopeID : 1;
                        FenveviaEnvelopeInfo lEVI = new FenveviaEnvelopeInfo(iEnvelopeID, OrganisationID);
                        lEVI.LoadFromDbase(_dBase);
                        int lFlags = (_TPI != null && _TPI.SimpleAddressExtraction) ? (int)FenveviaAddressInfo.AddressInfoOptions.SimpleTextExtraction : 0;
                        Address = new FenveviaAddressInfo(lPR, 1, lEVI.Box, lFlags);
                    }
                    // Both checks throw FenveviaPostLetterException; the reader is still closed by
                    // the finally block.
                    CheckAddressValidity(_OrgFlags, _bIgnoreSSCandDPScheck, _dBase);
                    CheckForOtherAddresses(lPR, _OrgFlags, _bIgnoreOtherPagesCheck);
                }
                finally
                {
                    if (lPR != null) lPR.Close();
                }
            }
            m_bDetailsLoaded = true;
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Throws when there is no address or fewer lines than the configured minimum (default 2),
        /// then fills a missing SSC and DPS by lookup. The SSC lookup uses the postcode alone
        /// unless the organisation flag asks for the post town too. Lookup failures raise only when
        /// not ignored, and DPS failures also need the CheckDPS flag. The blockWeb argument is the
        /// inverse of the BlockInvalidAddress flag.
        /// </summary>
        public void CheckAddressValidity(Int32 _OrgFlags, bool _bIgnoreSSCandDPScheck, FenveviaDatabase _dbase, FastPostCoder _FPC = null)
        {
            FenveviaTracer.Trace("(OrgFlags={0}, bIgnoreSSCandDPScheck={1}", _OrgFlags, _bIgnoreSSCandDPScheck);
            if (Address == null) throw new FenveviaPostLetterException(FenveviaPostLetterException.ErrorCodes.InvalidAddress, Properties.Resources.WebLetter_Server_Returned_Error_Address_Validity, Properties.Resources.WebLetter_Unable_Locate_Valid_Address_First_Page, blockWeb: false);
            FenveviaConfigSettings lSettings = new FenveviaConfigSettings(null);
            int iMinLines = lSettings.GetInt("Minimum lines of address", 2);
            if (Address.NumLines < iMinLines) throw new FenveviaPostLetterException(FenveviaPostLetterException.ErrorCodes.NotEnoughAddress, Properties.Resources.WebLetter_Server_Returned_Error_Address_Validity, string.Format(Properties.Resources.WebLetter_Not_Enough_Address_Lines, Address.ToString(), iMinLines), blockWeb: false);
            if (MyExtensions.IsEmpty(Address.SSC))
            {
                try
                {
                    FenveviaTracer.Trace(string.Format("() - Looking up SSC using postcode {0}", _OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.CheckPostcodeAndTown) ? "and posttown" : "only"));
                    Address.LookupSSC(bPostcodeOnly: !_OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.CheckPostcodeAndTown), _DBase: _dbase);
                }
                catch (Exception _e)
                {
                    FenveviaTracer.Error(_e);
                    if (!_bIgnoreSSCandDPScheck) throw new FenveviaPostLetterException(FenveviaPostLetterException.ErrorCodes.InvalidAddress, Properties.Resources.WebLetter_Server_Returned_Error_Address_Validity, _e.Message, blockWeb: !_OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.BlockInvalidAddress));
                }
            }
            // DPS is looked up only once an SSC is known, whether it was stored or just found.
            if (MyExtensions.IsEmpty(Address.DPS) && MyExtensions.NotEmpty(Address.SSC))
            {
                try
                {
                    FenveviaTracer.Trace("() - Looking up DPS");
                    // Only the two postcoder exceptions are caught; any other error from LookupDPS
                    // reaches the caller.
                    Address.LookupDPS(_FPC);
                }
                catch (PostcoderInvalidAddressException _e)
                {
                    FenveviaTracer.Error(_e.Message);
                    if (!_bIgnoreSSCandDPScheck && _OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.CheckDPS)) throw new FenveviaPostLetterException(FenveviaPostLetterException.ErrorCodes.InvalidAddress, Properties.Resources.WebLetter_Server_Returned_Error_Address_Validity, _e.Message, blockWeb: !_OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.BlockInvalidAddress));
                }
                catch (PostcoderNotUniquePremisesException _e)
                {
                    FenveviaTracer.Info(_e);
                    if (!_bIgnoreSSCandDPScheck && _OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.CheckDPS)) throw new FenveviaPostLetterException(FenveviaPostLetterException.ErrorCodes.AmbiguousAddress, Properties.Resources.WebLetter_Server_Returned_Error_Address_Validity, _e.Message, blockWeb: !_OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.BlockInvalidAddress));
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Scans pages 2 to Pages using the first page's address box, and throws on the first page
        /// whose text there has a valid postcode format. For example, a 3-page letter checks pages
        /// 2 and 3 and names the page found. Nothing runs when the ignore flag is set.
        /// </summary>
        protected void CheckForOtherAddresses(PdfReader _pdfReader, Int32 _OrgFlags, bool _bIgnoreOtherPagesCheck)
        {
            FenveviaTracer.Trace("(OrgFlags={0}, bIgnoreOtherPagesCheck={1}", _OrgFlags, _bIgnoreOtherPagesCheck);
            if (!_bIgnoreOtherPagesCheck)
            {
                for (int i = 1; i < Pages; i++)
                {
                    FenveviaAddressInfo lAdd = new FenveviaAddressInfo(_pdfReader, i + 1, this.Address.Box, 0);
                    if (lAdd.ValidPostCodeFormat) throw new FenveviaPostLetterException(FenveviaPostLetterException.ErrorCodes.OtherAddresses, Properties.Resources.WebLetter_Server_Returned_Error_Document_Validity, string.Format(Properties.Resources.WebLetter_Another_Address_Found + " {0}.", i + 1), blockWeb: !_OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.BlockOtherAddresses)); // Only barcode on first page will be read - therefore check for incorrect addresses on other pages.
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Submits an uploaded PDF letter. It runs the template's pre-submit XML processing; if the
        /// PDF still exists, it validates it, moves it into the organisation's letters folder and
        /// saves the letter. It then runs the submit XML processing before saving attachments.
        /// Returns false when the pre-submit step leaves no file.
        /// </summary>
        public bool SubmitPostedLetter(int _OrgID, DbaseUtils.UserStatus _UserStatusID, Int32 _OrgFlags, FenveviaTemplateInfo _TPI, bool _bIgnoreSSCandDPScheck, bool _bIgnoreOtherPagesCheck, FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace("(_OrgID={0}, _UserStatusID={1}, _OrgFlags={2}, _TPI={3}, _bIgnoreSSCandDPScheck={4}, _bIgnoreOtherPagesCheck={5})", _OrgID, _UserStatusID.ToString(), _OrgFlags, _TPI, _bIgnoreSSCandDPScheck, _bIgnoreOtherPagesCheck);
            bool lResult = true;
            // Template attachments are loaded only when none are held, so ProcessXmlAttachments
            // works on them.
            if (_TPI.Attachments.Count == 0) _TPI.LoadAttachmentsFromDbase(_dBase, false);
            ProcessXmlAttachments("onPreSubmit", _TPI);
            if (File.Exists(PdfFileName))
            {
                LoadAndValidatePdfFile(_OrgFlags, _TPI, _bIgnoreSSCandDPScheck, _bIgnoreOtherPagesCheck, _dBase);
                // An empty Name takes the recipient from the validated address.
                if (MyExtensions.IsEmpty(Name)) Name = Address.Recipient;
                // The organisation's letters folder is created before the file is moved into it.
                Utils.CreateDirectoryIfNotExists(ProductSettings.GetLettersFolder(_OrgID));  // Make sure the folder for this organisation has been created.
                MoveFileToLettersFolder(_OrgID);
                SetRequiredSheets(_TPI);

                ID = SaveToDbase(_UserStatusID, _dBase, false);

                // The submit-stage XML processing runs after the save, so the letter already has
                // its ID.
                ProcessXmlAttachments("onSubmit", _TPI);
                SaveAttachmentsToDbase(FirstAttachmentIsCustomPdf, _dBase);
            }
            else
            {
                FenveviaTracer.Trace("() - processing of letter was abandoned as a result of XML attachment Pre-Submit processing");
                lResult = false;
            }
            FenveviaTracer.Trace("() - returns {0}", lResult);
            return lResult;
        }

        // Call stored procedure to see if this Contact is already in the list, and if not add it to the list for this user. 
        public void AddToContactList(FenveviaDatabase _dBase)
        {
            try
            {
                // Passes the formatted name and address, the postcode and the sending user to the
                // stored procedure; any error, including one from a null Address, is logged and
                // swallowed.
                SqlCommand lSqlComm = new SqlCommand("dbo.AddToContactList", _dBase.Connection);
                lSqlComm.CommandType = CommandType.StoredProcedure;
                lSqlComm.Parameters.AddParameter("@NameAndAddress", SqlDbType.VarChar, this.Address.ToString("-P"));
                lSqlComm.Parameters.AddParameter("@PostCode", SqlDbType.VarChar, this.Address.PostCode);
                lSqlComm.Parameters.AddParameter("@UserID", SqlDbType.Int, this.SendingUserID);
                FenveviaTracer.Trace(lSqlComm);
                lSqlComm.ExecuteNonQuery();
            }
            catch (Exception _e)
            {
                FenveviaTracer.Error(_e);
            }
        }

        /// <summary>
        /// The prefix is CustomPrefix, a "yyMMdd_HHmmss_" timestamp, and the user ID with an
        /// underscore, followed by the file name.
        /// </summary>
        public static string MakeCustomFilenameFromFilename(string _sFile, int _UserID) { return makeCustomPrefix(_sFile, _UserID) + _sFile; }
        public static string MakeFilenameFromCustomFilename(string _sFile, int _UserID) 
        {
            // Cuts the name at the prefix, then drops a prefix-length run of characters. That
            // length is rebuilt from the current time and the given user ID, which works because
            // the timestamp width is fixed. For user 42 it is 17 + 14 + 3 = 34 characters, so
            // ".../customAttachment_<13-char stamp>_42_report.pdf" yields "report.pdf". Names
            // without the prefix past their first character are returned unchanged.
            int lSplit = _sFile.IndexOf(FenveviaWebLetterInfo.CustomPrefix);
            if( lSplit>0 )
                return _sFile.Substring(lSplit).Substring(makeCustomPrefix(_sFile, _UserID).Length); 
            return _sFile;
        }
        /// <summary>
        /// Uses DateTime.Now, so calls in different seconds give different prefixes of the same
        /// length.
        /// </summary>
        private static string makeCustomPrefix(string _sFile, int _UserID) { return FenveviaWebLetterInfo.CustomPrefix + DateTime.Now.ToString("yyMMdd_HHmmss_") + _UserID.ToString() + "_"; }

        /// <summary>
        /// Linear search returning the first letter with a matching ID, or null when none matches.
        /// </summary>
        public static FenveviaWebLetterInfo Find(FenveviaWebLetterInfo[] _aLets, long _uniqueID)
        {
            foreach (FenveviaWebLetterInfo lLet in _aLets)
                if (lLet.ID == _uniqueID) return lLet;
            return null;
        }

        /// <summary>
        /// In-place counterpart of CreatePDFFromHtmlBody: it swaps this letter's file and page
        /// count for the rendered PDF. Non-HTML letters are left alone.
        /// </summary>
        public void ConvertHtmlBodyToPdf()
        {
            if (this.Type == DbaseUtils.LetterTypes.HTML)
            {
                FenveviaLetterInfo liLet = this.CreatePDFFromHtmlBody();
                this.PdfFileName = liLet.PdfFileName;
                this.Pages = liLet.Pages;
                this.Type = DbaseUtils.LetterTypes.PDF;
            }
        }

        /// <summary>
        /// Loads the sending user on a separate connection with SuperAdmin status; any error yields
        /// null rather than an exception.
        /// </summary>
        public FenveviaUserInfo LoadSendingUser()
        {
            FenveviaTracer.Trace("()");
            FenveviaUserInfo lUser = null;
            FenveviaDatabase lDBase=null;
            try
            {
                lDBase = FenveviaDatabase.Open();
                lUser = new FenveviaUserInfo(this.SendingUserID, this.OrganisationID);
                lUser.LoadFromDbase(DbaseUtils.UserStatus.SuperAdmin, lDBase, 0);
            }
            catch (Exception _e)
            {
                FenveviaTracer.Error(_e);
                lUser = null;
            }
            finally
            {
                FenveviaDatabase.Close(lDBase);
            }
            FenveviaTracer.Trace("() - returns {0}", lUser != null ? lUser.ToString() : "null");
            return lUser;
        }

        public string[] GetSubstitutionVariables()
        {
            int lVarStart = -1, lVarEnd = 0;
            List<string> lItems = new List<string>();
            try
            {
                for (int ci = 0; ci < this.Body.Length; ci++)
                {
                    if (lVarStart == -1 && lVarEnd != -1 && this.Body[ci] == '@')
                    {
                        lVarStart = ci;
                        lVarEnd = -1;
                    }
                    else if (lVarStart != -1 && lVarEnd == -1)
                    {
                        if (this.Body[ci] == '@')
                        {
                            lVarEnd = ci;
                            // The start is moved past the opening '@' so the substring holds only
                            // the name; "@@" gives an empty name, which is not added.
                            lVarStart++;
                            string lsItem = this.Body.Substring(lVarStart, lVarEnd - lVarStart);
                            lVarStart = -1;
                            if (lsItem.Length > 0) lItems.Add(lsItem);
                        }
                        else if (this.Body[ci] == ' ' || this.Body[ci] == '<' || this.Body[ci] == '>' || this.Body[ci] == '/' || this.Body[ci] == '\\')
                        {
                            lVarStart = -1; lVarEnd = 0; // A space => i bet this isn't a substitution variable.
                        }
                    }
                }
            }
            catch (Exception _e)
            {
                // A null Body makes the loop throw; the error is logged and an empty array is
                // returned.
                FenveviaTracer.Error(_e);
            }
            return lItems.ToArray();
        }

        
    }
}
