using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;

using HiQPdf;

namespace Raldator.LibUtils
{
    /// <summary>
    /// FenveviaOutputInfo
    /// </summary>
    public class FenveviaOutputInfo
    {
        public const int MAX_BUILTIN_OMR = 25;       // Anything >25 is considered a custom OMR set.
        public const string SIGNAL_RELOAD_FILENAME = "reload.me";

        /// <summary>
        /// Each value is a distinct bit so they can be combined in FenveviaMailsortInfo.m_Flags.
        /// When the SCIDset bit is set, SCIDset returns 'B'; otherwise it returns 'A'.
        /// </summary>
        [Flags]
        public enum MailsortFlags { SortBySSC = 1, Ignore90Percent = 2, AutoUploadManifest = 4, AutoGenerateLabels = 8, SCIDset = 16, }
        /// <summary>
        /// Values are cast from stored ints, so reordering members changes the meaning of saved
        /// rows.
        /// </summary>
        public enum PrintToType { PrintToPrinter, PrintToFile, PrintToLPR, PrintToPort, RelayToServer, Email }
        /// <summary>
        /// Values are cast from stored ints, so reordering members changes the meaning of saved
        /// rows.
        /// </summary>
        public enum ScheduledReleaseType { None, ReleaseByCount, ReleaseByTimes, ReleaseByInterval }

        /// <summary>
        /// .ctor
        /// </summary>
        public FenveviaOutputInfo(int _ID)
        {
            // ReleaseTimes starts empty, so the release checks find nothing until MakeReleaseTimes
            // runs. The filename fields start as "" rather than null, while Name stays null.
            ID = _ID;
            MailsortID = 0;
            // With this constructor alone, EnvelopeID defaults to 1 and MailsortID to 0.
            EnvelopeID = 1;
            MailsortInfo = new FenveviaMailsortInfo();
            ReleaseTimes = new DateTime[0];
            FilenameFirstField = FilenameSecondField = FilenameThirdField = FilenameFourthField = "";
        }

        /// <summary>
        /// .ctor
        /// </summary>
        public FenveviaOutputInfo(int _ID, string _sName, bool _bActive, string _sPrinterPath, string _sPrinterName, int _PrintType, bool _bSimplex,
            int _OMRid, FenveviaPaperInfo _PI, int _ReleaseType, int _ReleaseCount, string _sReleaseTimes,
            bool _bHeaderSheet, bool _bPrintSSC, bool _bPrintUID, bool _bRestrictCombines, int _MailsortID, int _EnvelopeID, bool _bXpifHeader,
            string _sMedia1, string _sMedia2, bool _bSummaryReport, string _sSummarySendTo, bool _bListingReport, int _MultiPrint, bool _bCropMarks,
            bool _bCombineShortTrays, bool _bReleaseFullTrays, bool _bGmcsReport, bool _bBumpShortTrays, int _bumpOutputID, string _sFilename1, string _sFilename2, string _sFilename3, string _sFilename4) : this(_ID)
        {
            Name = _sName;
            Active = _bActive;
            // One path field serves several types: it is the folder, the LPR queue, the port, or
            // "template~user" for relay, depending on PrinterType.
            m_sPath = _sPrinterPath;
            PrinterName = _sPrinterName;
            PrinterType = (PrintToType)_PrintType;
            OmrID = _OMRid;
            ReleaseType = (ScheduledReleaseType)_ReleaseType;
            // The count is kept only for ReleaseByCount and forced to 0 otherwise. Likewise, the
            // time string is kept only for the times and interval types.
            ReleaseCount = (ReleaseType == ScheduledReleaseType.ReleaseByCount ? _ReleaseCount : 0);
            ReleaseTimeString = (ReleaseType == ScheduledReleaseType.ReleaseByTimes || ReleaseType == ScheduledReleaseType.ReleaseByInterval ? _sReleaseTimes : "");
            // Paper flags and output flags share m_Flags. The Paper getter reads the whole value
            // back as PaperFlags.
            m_Flags = _PI.GetPaperFlags();
            m_Flags |= (_bHeaderSheet ? (int)DbaseUtils.OutputFlags.HeaderSheet : 0);
            m_Flags |= (_bXpifHeader ? (int)DbaseUtils.OutputFlags.XpifHeader : 0);
            m_Flags |= (_bSummaryReport ? (int)DbaseUtils.OutputFlags.SummaryReport : 0);
            m_Flags |= (_bListingReport ? (int)DbaseUtils.OutputFlags.ListingReport : 0);
            m_Flags |= (_bPrintSSC ? (int)DbaseUtils.OutputFlags.PrintSSC : 0);
            m_Flags |= (_bPrintUID ? (int)DbaseUtils.OutputFlags.PrintUID : 0);
            m_Flags |= (_bRestrictCombines ? (int)DbaseUtils.OutputFlags.RestrictCombines : 0);
            // MultiPrint is packed into two bits: 1 sets MultiPrint1 and 2 sets MultiPrint2. Any
            // other value sets neither bit, so 3 cannot be given here even though the MultiPrint
            // getter can return it.
            m_Flags |= (_MultiPrint == 1 ? (int)DbaseUtils.OutputFlags.MultiPrint1 : 0);
            m_Flags |= (_MultiPrint == 2 ? (int)DbaseUtils.OutputFlags.MultiPrint2 : 0);
            m_Flags |= (_bCropMarks ? (int)DbaseUtils.OutputFlags.CropMarks : 0);
            m_Flags |= (_bCombineShortTrays ? (int)DbaseUtils.OutputFlags.CombineShortTrays : 0);
            m_Flags |= (_bReleaseFullTrays ? (int)DbaseUtils.OutputFlags.ReleaseFullTrays : 0);
            m_Flags |= (_bGmcsReport ? (int)DbaseUtils.OutputFlags.GmcsReport : 0);
            m_Flags |= (_bBumpShortTrays ? (int)DbaseUtils.OutputFlags.BumpShortTrays : 0);
            m_Flags |= (_bSimplex ? (int)DbaseUtils.PaperFlags.Simplex : 0);
            MailsortID = _MailsortID;
            EnvelopeID = _EnvelopeID;
            SecondaryOutputID = _bumpOutputID;
            XPIFMedia1 = _sMedia1;
            XPIFMedia2 = _sMedia2;
            SummaryReportSendTo = _sSummarySendTo;
            FilenameFirstField = _sFilename1;
            FilenameSecondField = _sFilename2;
            FilenameThirdField = _sFilename3;
            FilenameFourthField = _sFilename4;
        }

        protected int m_Flags;
        protected string m_sPath = "";

        #region .getters and .setters
        /// <summary>
        /// gets unique ID of this output
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// gets name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// gets printer name
        /// </summary>
        public string PrinterName { get; protected set; }
        /// <summary>
        /// gets output active
        /// </summary>
        public bool Active { get; protected set; }
        /// <summary>
        /// gets output type
        /// </summary>
        public PrintToType PrinterType { get; protected set; }
        /// <summary>
        /// gets paper information
        /// </summary>
        public FenveviaPaperInfo Paper { get { return new FenveviaPaperInfo((DbaseUtils.PaperFlags)m_Flags); } }
        /// <summary>
        /// gets EnvelopeID
        /// </summary>
        public int EnvelopeID { get; set; }
        /// <summary>
        /// gets MaxSheets
        /// </summary>
        public int MaxSheets { get; protected set; }
        /// <summary>
        /// gets/sets folder to place output if type is File
        /// </summary>
        public string Folder { get { return (PrinterType != PrintToType.PrintToFile ? "" : m_sPath); } }
        /// <summary>
        /// gets/sets server and remote queue name for LPR output
        /// </summary>
        public string Queue { get { return (PrinterType != PrintToType.PrintToLPR ? "" : m_sPath); } }
        /// <summary>
        /// gets/sets name of local port to use for PORT output
        /// </summary>
        public string Port { get { return (PrinterType != PrintToType.PrintToPort ? "" : m_sPath); } }
        /// <summary>
        /// gets/sets name or IP of relay server
        /// </summary>
        public string RelayServer { get { return (PrinterType != PrintToType.RelayToServer ? "" : PrinterName); } }
        /// <summary>
        /// gets/sets name of XML template in relay server
        /// </summary>
        public string RelayTemplate { get { return (PrinterType != PrintToType.RelayToServer ? "" : MyExtensions.Left(m_sPath, '~', false)); } }
        /// <summary>
        /// gets/sets username for relay server
        /// </summary>
        public string RelayUserName { get { return (PrinterType != PrintToType.RelayToServer ? "" : MyExtensions.Right(m_sPath, '~', false)); } }
        /// <summary>
        /// gets/sets email address if type is Email
        /// </summary>
        public string EmailServer { get { return (PrinterType != PrintToType.Email ? "" : PrinterName); } }
        /// <summary>
        /// gets/sets password for relay server
        /// </summary>
        public string RelayPassword { get; set; }

        /// <summary>
        /// gets/sets release schedule
        /// </summary>
        public ScheduledReleaseType ReleaseType { get; set; }
        /// <summary>
        /// gets count for releases with type ReleaseByCount
        /// </summary>
        public int ReleaseCount { get; protected set; }
        /// <summary>
        /// gets time string for releases with type ReleaseByTimes or ReleaseByInterval
        /// </summary>
        public string ReleaseTimeString { get; set; }
        /// <summary>
        /// gets/sets times for releases with type ReleaseByTimes or ReleaseByInterval, computed from ReleaseTimeString
        /// </summary>
        public DateTime[] ReleaseTimes { get; set; }
        /// <summary>
        /// gets release automatically
        /// </summary>
        public bool AutoRelease { get { return (ReleaseType != ScheduledReleaseType.None); } }

        /// <summary>
        /// gets omr code to embed, 0 to not include
        /// </summary>
        public int OmrID { get; protected set; }
        /// <summary>
        /// gets print OMR code
        /// </summary>
        public bool OMR { get { return OmrID > 0;  } }
        /// <summary>
        /// gets use builtin OMR font, otherwise custom set
        /// </summary>
        public bool BuiltInOMR { get { return (OMR && OmrID <= MAX_BUILTIN_OMR); } }

        /// <summary>
        /// gets/sets filename first field override
        /// </summary>
        public string FilenameFirstField { get; protected set; }
        /// <summary>
        /// gets/sets filename second field override
        /// </summary>
        public string FilenameSecondField { get; protected set; }
        /// <summary>
        /// gets/sets filename third field override
        /// </summary>
        public string FilenameThirdField { get; protected set; }
        /// <summary>
        /// gets/sets filename fourth field override
        /// </summary>
        public string FilenameFourthField { get; protected set; }

        /// <summary>
        /// gets email address to send end-of-job summary
        /// </summary>
        public string SummaryReportSendTo { get; protected set; }
        /// <summary>
        /// gets/sets media #1 for XPIF output
        /// </summary>
        public string XPIFMedia1 { get; protected set; }
        /// <summary>
        /// gets/sets media #2 for XPIF output
        /// </summary>
        public string XPIFMedia2 { get; protected set; }

        /// <summary>
        /// gets paper related flags
        /// </summary>
        public int Flags { get { return m_Flags; } }
        /// <summary>
        /// gets header sheet for print output
        /// </summary>
        public bool HeaderSheet { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.HeaderSheet); } }
        /// <summary>
        /// gets print detail report for tour
        /// </summary>
        public bool SummaryReport { get {return m_Flags.HasFlag(DbaseUtils.OutputFlags.SummaryReport); } }
        /// <summary>
        /// gets print listing report
        /// </summary>
        public bool ListingReport { get {return m_Flags.HasFlag(DbaseUtils.OutputFlags.ListingReport); } }
        /// <summary>
        /// gets output XPIF header instead of PDF
        /// </summary>
        public bool XPIFHeader { get {return m_Flags.HasFlag(DbaseUtils.OutputFlags.XpifHeader); } }
        /// <summary>
        /// gets print user code
        /// </summary>
        public bool PrintUID { get {return m_Flags.HasFlag(DbaseUtils.OutputFlags.PrintUID); } }
        /// <summary>
        /// gets print SCC identifier
        /// </summary>
        public bool PrintSSC { get {return m_Flags.HasFlag(DbaseUtils.OutputFlags.PrintSSC); } }
        /// <summary>
        /// gets use simplex printing
        /// </summary>
        public bool Simplex { get {return m_Flags.HasFlag(DbaseUtils.PaperFlags.Simplex); } }

        /// <summary>
        /// gets mailsort id
        /// </summary>
        public int MailsortID { get; set; }
        /// <summary>
        /// gets mailsort information
        /// </summary>
        public FenveviaMailsortInfo MailsortInfo { get; protected set; }
        /// <summary>
        /// gets whether mailsort requires Mailmark
        /// </summary>
        public bool IsMailmark { get { return MailsortInfo.Barcode == DbaseUtils.SortBarcode.Mailmark; } }
        /// <summary>
        /// gets multiple print codes
        /// </summary>
        public FenveviaMultiPrintType MultiPrint { get { return (FenveviaMultiPrintType)((m_Flags.HasFlag(DbaseUtils.OutputFlags.MultiPrint1) ? 1 : 0)
                + (m_Flags.HasFlag(DbaseUtils.OutputFlags.MultiPrint2) ? 2 : 0)); } }
        /// <summary>
        /// gets print crop lines if final is simplex
        /// </summary>
        public bool CropMarks { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.CropMarks); } }
        /// <summary>
        /// gets combine trays holding too few items before this output
        /// </summary>
        public bool CombineShortTrays { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.CombineShortTrays); } }
        /// <summary>
        /// gets release full trays (0.9*Max) for destruction by keeping small trays in the machine
        /// </summary>
        public bool ReleaseFullTrays { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.ReleaseFullTrays); } }
        /// <summary>
        /// gets restrict combined trays to just new items and those already waiting
        /// </summary>
        public bool RestrictCombines { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.RestrictCombines); } }
        /// <summary>
        /// gets create GMCS report
        /// </summary>
        public bool GmcsReport { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.GmcsReport); } }
        /// <summary>
        /// gets bump items that would make a too-small tray to the end of another tray
        /// </summary>
        public bool BumpShortTrays { get { return m_Flags.HasFlag(DbaseUtils.OutputFlags.BumpShortTrays); } }

        /// <summary>
        /// gets secondary output ID
        /// </summary>
        public int SecondaryOutputID { get; protected set; }
        #endregion

        /// <summary>
        /// load output information with specified ID
        /// </summary>
        public void LoadFromDbase(FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace("()");
            bool bSuccess = false;
            int numTries = 0;
            SqlCommand dbCmd = null;

            // The loop ends on success or when numTries reaches MAX_SQL_RETRIES. numTries advances
            // only through WaitAndRetry.
            while (!bSuccess && numTries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                // The command is rebuilt on every attempt, so parameters are never added twice
                // after a retry.
                dbCmd = new SqlCommand("dbo.GetOutputDetails", _dBase.Connection);
                dbCmd.CommandType = CommandType.StoredProcedure;
                dbCmd.Parameters.AddParameter("@OutputID", SqlDbType.Int, ID);
                SqlDataReader dbReader = null;

                try
                {
                    FenveviaTracer.Trace(dbCmd);
                    dbReader = dbCmd.ExecuteReader();
                    // If no row matches, nothing is loaded, yet the attempt still counts as a
                    // success, and the fields keep their previous values.
                    if (dbReader.Read()) LoadFromReader(dbReader);
                    // The reader is closed before the relay user lookup, because that lookup runs
                    // on the same connection and a SqlConnection allows only one open reader at a
                    // time.
                    dbReader.Close();
                    dbReader = null;

                    // The relay password is not part of the output row. It comes from the user
                    // named after the '~' in the path, which is why m_sPath must already be loaded
                    // here.
                    if (PrinterType == PrintToType.RelayToServer)
                    {
                        FenveviaUserInfo ui = new FenveviaUserInfo(RelayUserName);
                        ui.LoadFromDbase(DbaseUtils.UserStatus.SuperAdmin, _dBase);
                        RelayPassword = ui.Password;
                    }
                    bSuccess = true;
                }
                catch (SqlException ex)
                {
                    // The reader is closed before retrying so the connection is free for the next
                    // attempt. Only SqlException is retried; the finally block closes the reader
                    // for any other exception.
                    if (dbReader != null)
                    {
                        dbReader.Close();
                        dbReader = null;
                    }
                    FenveviaDatabase.WaitAndRetry(ex, ref numTries, dbCmd.CommandText);
                }
                finally
                {
                    if (dbReader != null) dbReader.Close();
                }
            }
        }

        /// <summary>
        /// load output information from server reader
        /// </summary>
        public void LoadFromReader(SqlDataReader _sqlReader, bool _bFull = true)
        {
            FenveviaTracer.Trace("()");

            // Any exception is logged and not rethrown. Fields assigned before the failure keep
            // their new values, so the object can be left partly loaded.
            try
            {
                ID = _sqlReader.SafeInt("OutputID");
                Name = _sqlReader.SafeString("Name");
                m_sPath = _sqlReader.SafeString("Path");
                PrinterName = _sqlReader.SafeString("PrinterName");
                Active = _sqlReader.SafeBool("Active");
                // This single int holds both paper bits and output bits, exactly as it is saved.
                m_Flags = _sqlReader.SafeInt("OutputFlags");
                ReleaseType = (ScheduledReleaseType)_sqlReader.SafeInt("ReleaseType");
                OmrID = _sqlReader.SafeInt("OMRset");
                MailsortID = _sqlReader.SafeInt("MailsortID");

                // type of printing
                if (_sqlReader.SafeBool("PrintDirect") && !_sqlReader.SafeBool("PrintToFile") && !_sqlReader.SafeBool("PrintOther"))
                    PrinterType = (_sqlReader.SafeBool("LPRProtocol") ? PrintToType.PrintToLPR : PrintToType.PrintToPort);
                else if (!_sqlReader.SafeBool("PrintDirect") && !_sqlReader.SafeBool("PrintToFile") && !_sqlReader.SafeBool("PrintOther"))
                    PrinterType = PrintToType.PrintToPrinter;
                else if (_sqlReader.SafeBool("PrintDirect") && _sqlReader.SafeBool("PrintToFile") && !_sqlReader.SafeBool("PrintOther"))
                    PrinterType = PrintToType.RelayToServer;
                else if (!_sqlReader.SafeBool("PrintDirect") && !_sqlReader.SafeBool("PrintToFile") && _sqlReader.SafeBool("PrintOther"))
                    PrinterType = PrintToType.Email;
                else PrinterType = PrintToType.PrintToFile;

                // Unlike the full constructor, these two are read whatever the release type is.
                ReleaseCount = _sqlReader.SafeInt("AutoReleaseCount");
                ReleaseTimeString = _sqlReader.SafeString("AutoReleaseTimes");

                // When _bFull is false, the media, filename fields, EnvelopeID, MaxSheets,
                // mailsort details and SecondaryOutputID keep their previous values. MailsortInfo
                // can then disagree with MailsortID, and IsMailmark reflects the old or default
                // barcode.
                if (_bFull)
                {
                XPIFMedia1 = _sqlReader.SafeString("Media1");
                XPIFMedia2 = _sqlReader.SafeString("Media2");
                SummaryReportSendTo = _sqlReader.SafeString("SummaryEmail");
                FilenameFirstField = _sqlReader.SafeString("FinalFilenameFirstField");
                FilenameSecondField = _sqlReader.SafeString("FinalFilenameSecondField");
                FilenameThirdField = _sqlReader.SafeString("FinalFilenameThirdField");
                FilenameFourthField = _sqlReader.SafeString("FinalFilenameFourthField");
                EnvelopeID = _sqlReader.SafeInt("EnvelopeID");
                MaxSheets = _sqlReader.SafeInt("MaxSheets");

                // create shortened mailsort block in reader for FenveviaMailsortInfo
                MailsortInfo = new FenveviaMailsortInfo(MailsortID);
                // The mailsort block is rebuilt from columns of this same row rather than loaded
                // by its ID.
                MailsortInfo.Name = _sqlReader.SafeString("MailsortName");
                // The raw flag bits are assigned to the public field because the flag getters
                // derive from it.
                MailsortInfo.m_Flags = _sqlReader.SafeInt("MailsortFlags");
                MailsortInfo.MinimumItems = _sqlReader.SafeInt("MinimumItems");
                MailsortInfo.MaxItemsPerFile = _sqlReader.SafeInt("MaxItemsPerFile");
                MailsortInfo.MaxSheetsPerFile = _sqlReader.SafeInt("MaxSheetsPerFile");
                MailsortInfo.Barcode = (DbaseUtils.SortBarcode)_sqlReader.SafeInt("BarcodeType");
                MailsortInfo.TrayLabel = (DbaseUtils.TrayLabelType)_sqlReader.SafeInt("LabelType");
                MailsortInfo.Product = _sqlReader.SafeString("Product");
                MailsortInfo.Class = _sqlReader.SafeChar("Class");
                MailsortInfo.Format = _sqlReader.SafeChar("Format");
                MailsortInfo.Description = _sqlReader.SafeString("Description");

                SecondaryOutputID = _sqlReader.SafeInt("SecondaryOutputID");
                }
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
            // This trace also runs after a swallowed exception.
            FenveviaTracer.Trace("() - return [{0}]", Name);
        }

        /// <summary>
        /// save current output information to server
        /// </summary>
        public int SaveToDbase(FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace("()");
            bool bSuccess = false;
            int numTries = 0;
            int retval = 0;
            SqlCommand dbCmd = null;

            while (!bSuccess && numTries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    // The command is rebuilt on every attempt, so parameters are never added twice
                    // after a retry.
                    dbCmd = new SqlCommand("dbo.AddOrUpdateOutputDetails", _dBase.Connection);
                    dbCmd.CommandType = CommandType.StoredProcedure;
                    dbCmd.Parameters.AddParameter("@OutputID", SqlDbType.Int, ID);
                    dbCmd.Parameters.AddParameter("@Name", SqlDbType.VarChar, Name);
                    dbCmd.Parameters.AddParameter("@Path", SqlDbType.VarChar, m_sPath);
                    dbCmd.Parameters.AddParameter("@PrinterName", SqlDbType.VarChar, PrinterName);
                    dbCmd.Parameters.AddParameter("@Active", SqlDbType.Bit, (Active ? 1 : 0));
                    // The printer type is stored as three bits, decoded again in LoadFromReader:
                    // Printer = none set, Port = PrintDirect, LPR = PrintDirect plus LPRProtocol,
                    // Relay = PrintDirect plus PrintToFile, Email = PrintOther, File = PrintToFile
                    // only. Any other combination read back becomes PrintToFile, so the two
                    // mappings must change together.
                    dbCmd.Parameters.AddParameter("@PrintToFile", SqlDbType.Bit, (PrinterType == PrintToType.PrintToFile || PrinterType == PrintToType.RelayToServer ? 1 : 0));
                    dbCmd.Parameters.AddParameter("@PrintDirect", SqlDbType.Bit, (PrinterType == PrintToType.PrintToPort || PrinterType == PrintToType.PrintToLPR || PrinterType == PrintToType.RelayToServer ? 1 : 0));
                    dbCmd.Parameters.AddParameter("@PrintOther", SqlDbType.Bit, (PrinterType == PrintToType.Email ? 1 : 0));
                    dbCmd.Parameters.AddParameter("@LPRProtocol", SqlDbType.Bit, (PrinterType == PrintToType.PrintToLPR ? 1 : 0));
                    // The whole flag word is saved, paper bits included. RelayPassword is never
                    // saved here.
                    dbCmd.Parameters.AddParameter("@OutputFlags", SqlDbType.Int, m_Flags);
                    dbCmd.Parameters.AddParameter("@ReleaseType", SqlDbType.Int, (int)ReleaseType);
                    dbCmd.Parameters.AddParameter("@AutoReleaseCount", SqlDbType.Int, ReleaseCount);
                    dbCmd.Parameters.AddParameter("@AutoReleaseTimes", SqlDbType.VarChar, ReleaseTimeString);
                    dbCmd.Parameters.AddParameter("@OMRset", SqlDbType.Int, OmrID);
                    dbCmd.Parameters.AddParameter("@MailsortID", SqlDbType.Int, MailsortID);
                    dbCmd.Parameters.AddParameter("@EnvelopeID", SqlDbType.Int, EnvelopeID);
                    dbCmd.Parameters.AddParameter("@MediaName1", SqlDbType.VarChar, XPIFMedia1);
                    dbCmd.Parameters.AddParameter("@MediaName2", SqlDbType.VarChar, XPIFMedia2);
                    dbCmd.Parameters.AddParameter("@SummaryEmail", SqlDbType.VarChar, SummaryReportSendTo);
                    dbCmd.Parameters.AddParameter("@SecondaryOutputID", SqlDbType.Int, SecondaryOutputID);
                    dbCmd.Parameters.AddParameter("@FinalFilenameFirstField", SqlDbType.VarChar, FilenameFirstField);
                    dbCmd.Parameters.AddParameter("@FinalFilenameSecondField", SqlDbType.VarChar, FilenameSecondField);
                    dbCmd.Parameters.AddParameter("@FinalFilenameThirdField", SqlDbType.VarChar, FilenameThirdField);
                    dbCmd.Parameters.AddParameter("@FinalFilenameFourthField", SqlDbType.VarChar, FilenameFourthField);
                    // This receives the stored procedure's RETURN value, which is passed back to
                    // the caller.
                    dbCmd.Parameters.Add(new SqlParameter("@returnValue", SqlDbType.Int));
                    dbCmd.Parameters["@returnValue"].Direction = ParameterDirection.ReturnValue;
                    FenveviaTracer.Trace(dbCmd);

                    dbCmd.ExecuteNonQuery();
                    // retval stays 0 unless ExecuteNonQuery completes.
                    retval = int.Parse(dbCmd.Parameters["@returnValue"].Value.ToString());
                    bSuccess = true;
                }
                catch (SqlException ex)
                {
                    FenveviaTracer.Error(ex);
                    FenveviaDatabase.WaitAndRetry(ex, ref numTries, dbCmd.CommandText);
                }
            }
            FenveviaTracer.Trace("() - returns {0}", retval);
            return retval;
        }

        /// <summary>
        /// convert text representation of release times into values to check
        /// </summary>
        /// <param name="_bStartFromNow">start with defined release closest to the current time</param>
        public void MakeReleaseTimes(bool _bStartFromNow = false)
        {
            FenveviaTracer.Trace("(_bStartFromNow={0})", _bStartFromNow);
            var times = new List<DateTime>();

            if (ReleaseType == ScheduledReleaseType.ReleaseByTimes)
            {
                // Entries may be separated by commas or semicolons, and empty ones are dropped. An
                // entry that fails to parse is skipped silently. A time-only entry parses to
                // today's date, so "09:00;13:30,17:00" gives three times today in the order
                // written; the list is not sorted.
                string[] cTimes = ReleaseTimeString.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string time in cTimes)
                {
                    DateTime rTime;
                    if (DateTime.TryParse(time, out rTime)) times.Add(rTime);
                }
            }
            else
            {
                if (ReleaseType == ScheduledReleaseType.ReleaseByInterval)
                {      // ReleaseTime holds the interval between releases in minutes
                    int iInterval = 60;
                    // The value is read as whole minutes. Non-numeric, zero or negative values
                    // fall back to 60.
                    if (!int.TryParse(ReleaseTimeString, out iInterval) || iInterval <= 0) iInterval = 60;
                    TimeSpan interval = TimeSpan.FromMinutes(iInterval);

                    // The first release is one interval after midnight, and midnight itself is
                    // never included. An interval of 60 gives 01:00 through 23:00 (23 times); 90
                    // gives 01:30 through 22:30 (15 times).
                    DateTime dtCounter = DateTime.Today;
                    DateTime dtEOD = DateTime.Today + TimeSpan.FromDays(1);
                    dtCounter += interval;
                    while (dtCounter < dtEOD)
                    {
                        times.Add(dtCounter);
                        dtCounter += interval;
                    }
                }
            }

            // Past times are set to MinValue instead of being removed, so the count and the
            // indexes stay the same; the traced count includes the cleared entries. Only the
            // leading run is cleared, so this relies on ascending order.
            if (_bStartFromNow)
            {
                DateTime dtNow = DateTime.Now;
                FenveviaTracer.Trace("() - removing times up to now [{0}]", dtNow);
                for (int i = 0; i < times.Count; i++)
                {
                    // A time exactly equal to now counts as passed and is cleared.
                    if (dtNow < times[i]) break;
                    times[i] = DateTime.MinValue;
                }
            }
            FenveviaTracer.Trace("() - returns {0} times", times.Count);
            ReleaseTimes = times.ToArray();
        }

        /// <summary>
        /// get text displaying release info
        /// </summary>
        public string GetNextReleaseText()
        {
            // ReleaseByCount shows the count, and ScheduledReleaseType.None returns "".
            string result = "";
            if (ReleaseType == ScheduledReleaseType.ReleaseByCount)
            {
                result = ReleaseCount.ToString();
            }
            else if (ReleaseType == ScheduledReleaseType.ReleaseByInterval || ReleaseType == ScheduledReleaseType.ReleaseByTimes)
            {
                DateTime dtNow = DateTime.Now;

                // The result is the first time that is neither cleared nor already passed. If none
                // remains, the first entry is shown with "*" appended. An empty array leaves the
                // result as "".
                foreach (DateTime rt in ReleaseTimes)
                {
                    result = rt.ToHoursMinsString();
                    if (rt != DateTime.MinValue && rt > dtNow) break;
                    result = ReleaseTimes[0].ToHoursMinsString() + "*";
                }
            }
            FenveviaTracer.Trace("() - returns {0}", result);
            return result;
        }

        /// <summary>
        /// check if it is time to release based upon the next scheduled release in <see cref="ReleaseTimes"/>
        /// </summary>
        public bool TimedReleaseRequired()
        {
            bool release = false;
            DateTime dtNow = DateTime.Now;

            // Cleared slots (MinValue) are skipped, and the scan stops at the first time still in
            // the future, so the array is assumed to be in ascending order. Each due time is
            // cleared as it is passed, which makes a second call return false until the next time
            // comes. An empty array always returns false.
            for (int i = 0; i < ReleaseTimes.Length; i++)
            {
                if (ReleaseTimes[i] == DateTime.MinValue) continue;

                if (ReleaseTimes[i] > dtNow) break;
                ReleaseTimes[i] = DateTime.MinValue;

                // clear all times that have passed, releasing once at the last of them
                if (i < ReleaseTimes.Length - 1 && ReleaseTimes[i + 1] <= dtNow) continue;
                release = true;
                break;
            }

            return release;
        }

        public override string ToString()
        {
            return Name;
        }
    }       // class FenveviaOutputInfo

    /// <summary>
    /// FenveviaMailsortInfo
    /// </summary>
    public class FenveviaMailsortInfo
    {
        /// <summary>
        /// The flag bits are a public field so that LoadFromReader can assign the raw value.
        /// </summary>
        public int m_Flags;

        /// <summary>
        /// .ctor
        /// </summary>
        public FenveviaMailsortInfo(int _ID = 0)
        {
            ID = _ID;
            MinimumItems = 0;
            // Defaults apply until the fields are loaded: 1000 items per file, no minimum, no
            // barcode, and MaxSheetsPerFile 0.
            MaxItemsPerFile = 1000;
            Barcode = DbaseUtils.SortBarcode.None;
        }

        #region .getters and .setters
        /// <summary>
        /// gets unique ID of this mailsort block
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// gets name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// gets minimum items to process (>n)
        /// </summary>
        public int MinimumItems { get; set; }
        /// <summary>
        /// gets max items per file
        /// </summary>
        public int MaxItemsPerFile { get; set; }
        /// <summary>
        /// gets max sheets per XPIF build
        /// </summary>
        public int MaxSheetsPerFile { get; set; }
        /// <summary>
        /// gets barcode type
        /// </summary>
        public DbaseUtils.SortBarcode Barcode { get; set; }
        /// <summary>
        /// gets tray label type
        /// </summary>
        public DbaseUtils.TrayLabelType TrayLabel { get; set; }
        /// <summary>
        /// gets mailing product
        /// </summary>
        public string Product { get; set; }
        /// <summary>
        /// gets mailing class
        /// </summary>
        public char Class { get; set; }
        /// <summary>
        /// gets mailing format
        /// </summary>
        public char Format { get; set; }
        /// <summary>
        /// gets mailing description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// gets sort by SSC
        /// </summary>
        public bool SortBySSC { get { return m_Flags.HasFlag(FenveviaOutputInfo.MailsortFlags.SortBySSC); } }
        /// <summary>
        /// gets ignore 90 percent of capacity rule
        /// </summary>
        public bool Ignore90Percent { get { return m_Flags.HasFlag(FenveviaOutputInfo.MailsortFlags.Ignore90Percent); } }
        /// <summary>
        /// gets auto upload manifest
        /// </summary>
        public bool AutoUploadManifest { get { return m_Flags.HasFlag(FenveviaOutputInfo.MailsortFlags.AutoUploadManifest); } }
        /// <summary>
        /// gets auto generate labels
        /// </summary>
        public bool AutoGenerateLabels { get { return m_Flags.HasFlag(FenveviaOutputInfo.MailsortFlags.AutoGenerateLabels); } }
        /// <summary>
        /// gets SCID set to use for SCC generation
        /// </summary>
        public char SCIDset { get { return (m_Flags.HasFlag(FenveviaOutputInfo.MailsortFlags.SCIDset) ? 'B' : 'A'); } }
        #endregion
    }       // class FenveviaMailsortInfo
}           // namespace Raldator.LibUtils
