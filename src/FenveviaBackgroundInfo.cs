/*
 * Describes one background PDF that belongs to an organisation: its database record, a bit field
 * of display flags, and the cached front and continuation PDF files named from its ID. An instance
 * comes from a constructor, or is filled by LoadFromDbase, which looks up the ID by name when
 * needed and reads the stored-procedure row through LoadFromReader. SaveToDbase writes the fields
 * back and takes the ID that the procedure returns. m_bDetailsLoaded is shared state that lets the
 * parameterless LoadFromDbase skip the database once details are known. The derived file paths
 * drive GetPaperInfo, ToXmlString and DeleteCache, so CachePath and ID must be set before those
 * are used.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Schema;
using iTextSharp.text.pdf;

#pragma warning disable 1591          // no xml doc warnings

// -------------------------------------------------------

namespace Raldator.LibUtils {
    [Serializable]

    public class FenveviaBackgroundInfo {
        /// <summary>
        /// XML attribute and element names used by ToXmlString; the date and size pairs are written
        /// only when the matching cached file exists.
        /// </summary>
        public const string XML_BACKGND         = "background";
        public const string XML_ID              = "id";
        public const string XML_NAME            = "name";
        public const string XML_FRONTCONT       = "frontcontinues";
        public const string XML_PREVONLY        = "previewonly";
        public const string XML_DATE            = "date";
        public const string XML_SIZE            = "size";
        public const string XML_CONTDATE        = "contdate";
        public const string XML_CONTSIZE        = "contsize";

        public const string XML_FRONTSHEET      = "FrontSheet";
        public const string XML_CONTSHEET       = "ContinuationSheet";

        /// <summary>
        /// Set by a database load, by the file-copy constructor, or by GetPaperInfo when the front
        /// file exists; while it is true, the parameterless LoadFromDbase does nothing.
        /// </summary>
        protected   bool    m_bDetailsLoaded;
        /// <summary>
        /// Bit field of DbaseUtils.BackgroundFlags values, stored and loaded as one integer and
        /// read through the boolean properties below.
        /// </summary>
        protected   int     m_Flags;

        // -------------------------------------------------------------------------

        public  int         ID                { get; protected set; }
        public  int         OrganisationID    { get; protected set; }
        public  string      Name              { get; protected set; }
        public  bool        Active            { get; protected set; }
        public  bool        FrontContinues    { get; protected set; }
        /// <summary>
        /// Read-only flag views: each one tests a single DbaseUtils.BackgroundFlags bit in m_Flags.
        /// </summary>
        public  bool        PreviewOnly       { get { return m_Flags.HasFlag(DbaseUtils.BackgroundFlags.PreviewOnly);        } }
        public  bool        ApplyOnTop        { get { return m_Flags.HasFlag(DbaseUtils.BackgroundFlags.ApplyOnTop);         } }
        public  bool        PrintAllPages     { get { return m_Flags.HasFlag(DbaseUtils.BackgroundFlags.PrintAllPages);      } 
                                                // Setting true turns on only the PrintAllPages bit,
                                                // and setting false turns off only that bit; every
                                                // other flag is kept.
                                                set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.BackgroundFlags.PrintAllPages)
                                                                      : m_Flags.ClearFlag(DbaseUtils.BackgroundFlags.PrintAllPages);  } }
        public  bool        PreviewBackPage   { get { return m_Flags.HasFlag(DbaseUtils.BackgroundFlags.PreviewBackPage);    } }
        public  bool        Public            { get { return m_Flags.HasFlag(DbaseUtils.BackgroundFlags.Public);             } }

        /// <summary>
        /// Folder that holds the cached PDFs and thumbnails; it comes from the organisation's
        /// settings, or from the source file's folder in the file-copy constructor.
        /// </summary>
        public  virtual string      CachePath                   { get; protected set; }
        /// <summary>
        /// The ID is padded to four digits, so ID 7 under folder X gives X\F0007.pdf; IDs of five
        /// or more digits keep all their digits.
        /// </summary>
        public  virtual string      BackgroundPdfFileName       { get { return string.Format(@"{0}\F{1}.pdf", CachePath, ID.ToString("D4")); } }
        /// <summary>
        /// Same folder and ID padding as the front file, with a C prefix, for example X\C0007.pdf.
        /// </summary>
        public  virtual string      ContinuationPdfFileName     { get { return string.Format(@"{0}\C{1}.pdf", CachePath, ID.ToString("D4")); } }

        // ------------------------------------------------------------------------

        public static string   PdfFileNameToThumbnailName(string _inFile, int _Page = 1) {
                // Example: X\F0007.pdf with page 2 becomes X\F0007Thumb2.jpg.
                return _inFile.Replace(".pdf", string.Format("Thumb{0}.jpg", _Page));
        }

        /// <summary>
        /// Returns the first entry whose Name equals _sName under exact, case-sensitive string
        /// equality, or null when none matches.
        /// </summary>
        public static FenveviaBackgroundInfo Find(FenveviaBackgroundInfo[] _aBacks, string _sName) {
            foreach (FenveviaBackgroundInfo b in _aBacks) {
                if (b.Name == _sName)
                    return b;
            }
            return null;
        }

        /// <summary>
        /// List overload with the same first-match rule as the array version.
        /// </summary>
        public static FenveviaBackgroundInfo Find(List<FenveviaBackgroundInfo> _lstBacks, string _sName) {
            foreach (FenveviaBackgroundInfo b in _lstBacks) {
                if (b.Name == _sName)
                    return b;
            }
            return null;
        }

        // -------------------------------------------------------------------------
        public FenveviaBackgroundInfo(string _sBackgroundName, int _OrganisationID) {
            // Starts as an unsaved, inactive background with no flags; the cache folder comes from
            // the organisation's settings.
            ID = 0;
            Name = _sBackgroundName;
            OrganisationID = _OrganisationID;
            Active = false;
            FrontContinues = false;
            m_Flags = 0;
            CachePath = ProductSettings.GetBackgroundsFolder(_OrganisationID);
        }

        /// <summary>
        /// Chains to the name constructor with an empty name, so the instance is identified by ID
        /// alone until it is loaded.
        /// </summary>
        public FenveviaBackgroundInfo(int _BackgroundID, int _OrganisationID, int _flags = 0) : this("", _OrganisationID) {
            ID = _BackgroundID;
#pragma warning disable 612, 618
            m_Flags = _flags;
#pragma warning restore 612, 618
        }

        /// <summary>
        /// The chained constructor sets CachePath from the organisation; the boolean arguments then
        /// rebuild m_Flags from zero, one bit per argument.
        /// </summary>
        public FenveviaBackgroundInfo(int  _ID,                      string _sName, 
                                 int  _OrganisationID,          bool   _bActive, 
                                 bool _bFrontContinues,        
                                 bool _bPreviewOnly,            bool   _bApplyOnTop, 
                                 bool _bPrintAllPages,          bool   _bPreviewPage2, bool _bPublic) : this(_ID, _OrganisationID) { 


            Name = _sName;
            Active = _bActive;
            FrontContinues = _bFrontContinues;
#pragma warning disable 612, 618
            m_Flags = 0;
            m_Flags |= _bPreviewOnly   ? (int)DbaseUtils.BackgroundFlags.PreviewOnly   : 0;
            m_Flags |= _bApplyOnTop    ? (int)DbaseUtils.BackgroundFlags.ApplyOnTop    : 0;
            m_Flags |= _bPrintAllPages ? (int)DbaseUtils.BackgroundFlags.PrintAllPages : 0;
            // _bPreviewPage2 maps to the PreviewBackPage bit.
            m_Flags |= _bPreviewPage2  ? (int)DbaseUtils.BackgroundFlags.PreviewBackPage  : 0;
            m_Flags |= _bPublic        ? (int)DbaseUtils.BackgroundFlags.Public        : 0;         
#pragma warning restore 612, 618
        }

        /// <summary>
        /// Builds a background from PDF files on disk. The chained constructors set the ID, then
        /// CachePath is replaced by the folder that holds _sFullBackFilename, so the copies land
        /// beside it under the F/C naming scheme.
        /// </summary>
        public FenveviaBackgroundInfo(string _sFullBackFilename, int BackID, int _OrgId,
                                 string _sFullContFilename = "", bool _bFrontCont = false) : this(BackID, _OrgId, 0) {

            CachePath = Path.GetDirectoryName(_sFullBackFilename);;
            // A missing source file is skipped without error, and an existing cache file is
            // overwritten.
            if (File.Exists(_sFullBackFilename))
                File.Copy(_sFullBackFilename, 
                          BackgroundPdfFileName, 
                          true);
            // The continuation file is optional; an empty name skips it.
            if (_sFullContFilename.NotEmpty()  && 
                  File.Exists(_sFullContFilename))
                File.Copy(_sFullContFilename,  
                          ContinuationPdfFileName, 
                          true);

            Active = true;
            FrontContinues = _bFrontCont;
            // Marking details as loaded stops the parameterless LoadFromDbase from replacing these
            // values from the database; Name stays empty.
            m_bDetailsLoaded = true;
        }    


        /// <summary>
        /// Reads one row of the background-details result by column name. Any exception is logged
        /// and swallowed, so fields assigned before the failure keep their new values and the rest
        /// keep their old ones.
        /// </summary>
        public void LoadFromReader(SqlDataReader _sqlReader) {
            try {
                Name = _sqlReader.SafeString("Name");
                Active = _sqlReader.SafeBool("Active");
                OrganisationID = _sqlReader.SafeInt("OrganisationID");
                FrontContinues = _sqlReader.SafeBool("FrontIsContinuation");
                m_Flags = _sqlReader.SafeInt("BackgroundFlags");
                // Recomputed because the row may place the background under a different
                // organisation's folder.
                CachePath = ProductSettings.GetBackgroundsFolder(OrganisationID);
            }
            catch (Exception e) { FenveviaTracer.Error(e); }
        }


        /// <summary>
        /// When only a name is known, the ID is first looked up within OrganisationID; if the ID is
        /// still 0, nothing is read and the loaded flag stays unchanged.
        /// </summary>
        public void LoadFromDbase(FenveviaDatabase _dBase) {
            FenveviaTracer.Trace("()");

            if (ID == 0  &&  Name.NotEmpty())
                ID = _dBase.GetBackgroundIDFromName(Name, OrganisationID);

            if (ID != 0) {
                bool            bDone = false;
                int             iRetryCount = 0;
                SqlCommand      sqlCmd = null;

                // Each attempt builds a fresh command. Only SqlException leads to another attempt,
                // through WaitAndRetry, which receives the counter by reference; any other
                // exception propagates to the caller.
                while (bDone == false  &&  iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES) {

                    sqlCmd = new SqlCommand("dbo.GetBackgroundDetails", _dBase.Connection);
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    sqlCmd.Parameters.AddParameter("@BackgroundID", System.Data.SqlDbType.BigInt, ID);

                    FenveviaTracer.Trace(sqlCmd);

                    SqlDataReader   sqlReader = null;
                    try {
                        sqlReader = sqlCmd.ExecuteReader();

                        if (sqlReader.Read()) {
                            LoadFromReader(sqlReader);
                        }
                        // Set even when no row came back, so a missing record still counts as
                        // loaded and its fields stay as they were.
                        m_bDetailsLoaded = true;

                        bDone = true;
                    }
                    catch (SqlException e) {
                        // The reader is closed before the wait so the connection is free for the
                        // next attempt; setting it to null keeps the finally block from closing it
                        // a second time.
                        if (sqlReader != null) {
                            sqlReader.Close();
                            sqlReader = null;
                        }
                        FenveviaDatabase.WaitAndRetry(e, ref iRetryCount, sqlCmd.CommandText);
                    }
                    finally {
                        if (sqlReader != null) { sqlReader.Close(); }
                    }
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Opens its own database connection only when details are not yet loaded; Close runs in
        /// the finally block even if Open threw and dBase is still null.
        /// </summary>
        public void LoadFromDbase() {
            FenveviaTracer.Trace("()");

            if (m_bDetailsLoaded == false) {
                FenveviaDatabase     dBase = null;
                try {
                    dBase = FenveviaDatabase.Open();

                    LoadFromDbase(dBase);
                }
                finally {
                    FenveviaDatabase.Close(dBase);
                }
            }

            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Sends every field to the stored procedure, then replaces ID with the procedure's return
        /// value, which is also returned. If every attempt fails with SqlException, ID keeps its
        /// old value.
        /// </summary>
        public int SaveToDbase(FenveviaDatabase _dBase) {
            FenveviaTracer.Trace("()");
            bool        bDone = false;
            int         iRetryCount = 0;
            SqlCommand  sqlCmd = null;

            while (bDone == false  &&  iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES) {
                try {
                    sqlCmd = new SqlCommand("dbo.AddOrUpdateBackgroundDetails", _dBase.Connection);
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    sqlCmd.Parameters.AddParameter("@BackgroundID",          System.Data.SqlDbType.Int,      ID);
                    sqlCmd.Parameters.AddParameter("@Name",                  System.Data.SqlDbType.VarChar,  Name);
                    sqlCmd.Parameters.AddParameter("@Active",                System.Data.SqlDbType.Bit,      Active ? 1 : 0);
                    sqlCmd.Parameters.AddParameter("@OrganisationID",        System.Data.SqlDbType.Int,      OrganisationID);
                    sqlCmd.Parameters.AddParameter("@FrontIsContinuation",   System.Data.SqlDbType.Bit,      FrontContinues ? 1 : 0);
                    sqlCmd.Parameters.AddParameter("@Flags",                 System.Data.SqlDbType.Int,      m_Flags);

                    sqlCmd.Parameters.Add(new SqlParameter("@returnValue",   System.Data.SqlDbType.Int));
                    sqlCmd.Parameters["@returnValue"].Direction = System.Data.ParameterDirection.ReturnValue;

                    FenveviaTracer.Trace(sqlCmd);
                    sqlCmd.ExecuteNonQuery();
                    ID = Int32.Parse(sqlCmd.Parameters["@returnValue"].Value.ToString());

                    bDone = true;
                }
                catch (SqlException e) {
                    FenveviaDatabase.WaitAndRetry(e, ref iRetryCount, sqlCmd.CommandText);
                }
            }

            FenveviaTracer.Trace("() - returns " + ID);
            return ID;
        }

        /// <summary>
        /// Reads the rotated size of page 1 of the front PDF, and falls back to the continuation
        /// PDF only when no front file exists. Returns null when neither file exists or reading
        /// fails; in the failure case the error is logged.
        /// </summary>
        public FenveviaPaperInfo GetPaperInfo() {
            FenveviaPaperInfo    pi = null;

            if (File.Exists(BackgroundPdfFileName)) {
                PdfReader       r = null;
                try {
                    r = Utils.CreatePdfReaderFromRandomAccessFileOrArray(BackgroundPdfFileName, true);
                    pi = new FenveviaPaperInfo(r.GetPageSizeWithRotation(1));
                }
                catch (Exception e) {
                    FenveviaTracer.Error(e);
                }
                finally {
                    if (r != null) { r.Close(); }
                }
                // Reached whenever the front file exists, even if reading it failed, so a later
                // parameterless LoadFromDbase skips the database.
                m_bDetailsLoaded = true;
            }
            else if (File.Exists(ContinuationPdfFileName)) {
                PdfReader       r = null;
                try {
                    r = Utils.CreatePdfReaderFromRandomAccessFileOrArray(ContinuationPdfFileName, true);
                    pi = new FenveviaPaperInfo(r.GetPageSizeWithRotation(1));
                }
                catch (Exception e) {
                    FenveviaTracer.Error(e);
                }
                finally {
                    if (r != null) { r.Close(); }
                }
            }

            return pi;
        }
        // -------------------------------------------------------------------------------
        public override string ToString() {
            return Name;
        }
        // -------------------------------------------------------------------------------

        public   string   ToXmlString() {

            // Date and size attributes are included only for cached files that exist; otherwise
            // these placeholders stay empty strings in the final format, which leaves extra
            // spaces.
            string     sBack = "";
            string     sCont = "";
            FileInfo    fi = new FileInfo(BackgroundPdfFileName);
            if (fi.Exists)
                sBack = string.Format("{0}='{1}' {2}='{3}'", 
                    XML_DATE, fi.LastWriteTime.ToString("u").Replace("Z", ""),
                    XML_SIZE, fi.Length);

            FileInfo     ci = new FileInfo(ContinuationPdfFileName);
            if (ci.Exists)
                sCont = string.Format("{0}='{1}' {2}='{3}'",
                    XML_CONTDATE, ci.LastWriteTime.ToString("u").Replace("Z", ""),
                    XML_CONTSIZE, ci.Length);

            // Booleans are written as .NET's True/False text; for example, ID 7 with no cached
            // files gives an element with id='7', frontcontinues='False', previewonly='False' and
            // no date or size attributes.
            return string.Format("<{0} {1}='{2}' {3}='{4}' {5} {6}='{7}' {8}='{9}' {10} ></{0}>", 
                XML_BACKGND,
                XML_ID,         ID,
                XML_NAME,       Utils.EncodeHTML(Name),
                sBack,
                XML_FRONTCONT,  FrontContinues,
                XML_PREVONLY,   PreviewOnly,
                sCont);
        }

        /// <summary>
        /// Deletes this background's cached files, PDFs and thumbnails alike, from the top level of
        /// CachePath. An error is logged and ends the loop, so any files after the failing one
        /// remain.
        /// </summary>
        public void DeleteCache() {
            FenveviaTracer.Trace("()");
            try {
                // The leading single-character wildcard covers the F or C prefix; for ID 1234 the
                // pattern is ?1234*.*.
                string[]    files = Directory.GetFiles(CachePath, string.Format("?{0:0000}*.*", ID), SearchOption.TopDirectoryOnly);
                foreach (string f in files) {
                    // Tracing ID 1234: for F12345.pdf the remainder is 5.pdf, which starts with a
                    // digit, so the file is kept; for F1234Thumb1.jpg the remainder is Thumb1.jpg,
                    // so the file is deleted.
                    string  s = Path.GetFileName(f).Substring(1 + ID.ToString("D4").Length);
                    if (s.Length == 0  ||  !char.IsDigit(s[0]))           // not a longer ID's file (12345 for 1234)
                        File.Delete(Path.Combine(CachePath, f));
                }
            }
            catch (Exception e) { FenveviaTracer.Error(e); }
        }
    }
}
