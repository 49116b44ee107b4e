using System.Data;
using System.Data.SqlClient;

namespace Raldator.LibUtils
{
    using System;
    using System.IO;
    using System.Text;
    using System.Linq;
    using System.Diagnostics;
    using System.Collections.Generic;

    using iTextSharp.text;
    using iTextSharp.text.pdf;

    /// <summary>
    /// This class is a container for all we need to know about a LETTER
    /// </summary>
    [Serializable]
    public class FenveviaLetterInfo
    {
        #region Constants

        //Name given by aspose to concatenated records
        public const string SplitSuffix = "_split";

        //Name given by aspose to concatenated records
        public const string MergedSuffix = "_merged";

        // Name we append if the printer driver won't print a file
        public const string CopySuffix = "_copy";

        // Name we append to generated preview file
        public const string PreviewSuffix = "_preview";

        //Extension to used while writing to file
        public const string InProgressSuffix = ".ip";

        public const char ATTACHMENT_FIELD_SEPARATOR = '?';

        public const string XML_PREVIEWFORM = "form";

        #endregion Constants

        #region Fields

        protected bool      m_bDetailsLoaded;
        protected int       m_Flags;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructor for FenveviaLetterInfo
        /// </summary>
        ///
        public FenveviaLetterInfo()
        {
            // Paper has no field of its own. This writes the A4 portrait bits into m_Flags, which
            // starts at 0.
            Paper         = new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait);

            ID                           = 0;
            SendingUserID                = 0;
            Type                         = DbaseUtils.LetterTypes.Unknown;
            Status                       = DbaseUtils.LetterStatus.Unchanged;
            Address                      = null;
            TemplateID                   = 0;
            OutputID                     = 0;
            Pages                        = 0;
            RequiredSheets               = 0;
            Supplements                  = 0;
            FirstClass                   = false;
            Colour                       = false;
            // Attachments is never null after construction unless a caller assigns null.
            Attachments = new List<FenveviaAttachmentInfo>();

            BatchID         = 0;
            OrganisationID  = 0;
            CombineHash     = 0;
            Tag             = null;
        }

        /// <summary>
        /// Constructor for FenveviaLetterInfo
        /// </summary>
        /// <param name="_sPdfFileName">Filename of temporary PDF file for this letter</param>
        /// <param name="_OrgID">User for which this letter is relevant</param>
        public FenveviaLetterInfo(string _sPdfFileName, int _OrgID)
            : this()
        {
            PdfFileName = _sPdfFileName;
            OrganisationID = _OrgID;
        }

        /// <summary>
        /// Constructor for FenveviaLetterInfo
        /// </summary>
        /// <param name="_LetterID">The identifier for this letter</param>
        /// <param name="_OrgID">User for which this letter is relevant</param>
        public FenveviaLetterInfo(long _LetterID, int _OrgID)
            : this()
        {
            ID = _LetterID;
            OrganisationID = _OrgID;
        }

        #endregion Constructors


        #region Properties

        /// <summary>
        /// Gets/sets the name of this letter (number, email address or filename) as displayed
        /// by Microsoft access in our reports
        /// </summary>
        public string Name { get; set; }        // _Name

        public string PdfFileName { get; set; }

        public string Body
        {
            // Body is the same value as PdfFileName. SaveToDbase stores it in the Body column as
            // code page 1252 bytes.
            get { return PdfFileName; }
            set { PdfFileName = value; }
        }

        public long ID { get; set; }

        public int SendingUserID { get; set; } // Identifier for this letter

        public string SendingUsername { get; protected set; }

        public string SendingUserFullName { get; protected set; }

        public DateTime CreatedDate { get; protected set; }

        public DateTime PrintedDate { get; protected set; }

        public DateTime ReturnedDate { get; protected set; }

        public DbaseUtils.LetterTypes   Type { get; set; }                              // has this changed from before?

        public DbaseUtils.LetterStatus  Status { get; set; }                            // has this changed from before?

        /// <summary>
        /// Gets/Sets the address for this letter.
        /// </summary>
        public FenveviaAddressInfo   Address { get; set; }   // Address for this letter

        public int TemplateID   { get; set; }           // identifier of letter template

        public string TemplateName { get; protected set; } // name of template used for letter

        public int OutputID     { get; set; }           // identifier of document output driver

        public int Pages    { get; set; }               //From HD parser: _SideCount

        public int Supplements { get; set; }            // From HD parser: _Supplements

        public bool FirstClass { get; set; }            // From HD parser: "FirstClass"

        /// <summary>
        /// Gets/Sets the delivery class for this letter - read only
        /// </summary>
        public string ClassName
        {
            get { return (FirstClass) ? "First" : "Second"; }
        }

        public bool Colour { get; set; }                // From HD parser: "Colour"

        /// <summary>
        /// Gets/Sets the name for the Colour setting for this letter - read only
        /// </summary>
        public string ColourName
        {
            get { return (Colour) ? Raldator.LibUtils.Properties.Resources.Letter_Colour : Raldator.LibUtils.Properties.Resources.Letter_Monochrome; }
        }

        /// <summary>
        /// Gets/sets if this letter is printed on one or both sides of the paper
        /// </summary>
        public bool Simplex
        {
            get { return m_Flags.HasFlag(DbaseUtils.PaperFlags.Simplex); }

            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.PaperFlags.Simplex)
                    : m_Flags.ClearFlag(DbaseUtils.PaperFlags.Simplex);
            }
        }

        /// <summary>
        /// Gets/Sets the name for the Simplex (Duplex) setting for this letter - read only
        /// </summary>
        public string PlexName
        {
            get { return (Simplex) ? Raldator.LibUtils.Properties.Resources.Letter_Simplex : Raldator.LibUtils.Properties.Resources.Letter_Duplex; }
        }

        public int RequiredSheets   { get; set; }       // _Sheets

        /// <summary>
        /// Gets/Sets the size and orientation for this letter
        /// </summary>
        public FenveviaPaperInfo Paper
        {
            // Builds a new object from the flag bits on each call, so changing the returned object
            // does not change the letter. Assign Paper to update it.
            get { return new FenveviaPaperInfo((DbaseUtils.PaperFlags)m_Flags); }
            // Only the PaperMask bits are replaced, so every other letter flag is kept. A null
            // value throws.
            set { m_Flags = (m_Flags & ~(int)DbaseUtils.PaperFlags.PaperMask) | value.GetPaperFlags(); }
        }


        /// <summary>
        /// Gets/sets whether this letter must be timestamped
        /// </summary>
        public bool Scheduled
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.Scheduled); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.Scheduled)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.Scheduled);
            }
        }

        /// <summary>
        /// Gets/sets whether LetterController dll is required for collection and mailing
        /// </summary>
        public bool Relayed
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.Relayed); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.Relayed)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.Relayed);
            }
        }

        /// <summary>
        /// Gets/sets whether multiple letters must be combined for mailing
        /// </summary>
        public bool Combined
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.Combined); } set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.Combined)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.Combined);
            }
        }

        /// <summary>
        /// If letter is combined with others, controls which is topmost
        /// </summary>
        public bool CombinedTopmost
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.CombinedTopmost); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.CombinedTopmost)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.CombinedTopmost);
            }
        }

        /// <summary>
        /// Gets/sets whether this letter was scheduled to be sent by the Notice Server
        /// </summary>
        public bool AutoGenerated
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.AutoGenerated); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.AutoGenerated)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.AutoGenerated);
            }
        }

        public bool Documentum
        {
            // Read-only here; it changes only through m_Flags loaded by LoadFromReader.
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.Documentum); }
        }
        
        public bool PreviouslySubmitted
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.PreviouslySubmitted); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.PreviouslySubmitted)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.PreviouslySubmitted);
            }
        }

        public bool UserResubmitted
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.UserResubmitted); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.UserResubmitted)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.UserResubmitted);
            }
        }

        public bool UseAsBackground
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.UseAsBackground); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.UseAsBackground)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.UseAsBackground);
            }
        }

        public bool PrintAsInsert
        {
            get { return m_Flags.HasFlag(DbaseUtils.LetterFlags.PrintAsInsert); }
            set
            {
                m_Flags = value
                    ? m_Flags.SetFlag(DbaseUtils.LetterFlags.PrintAsInsert)
                    : m_Flags.ClearFlag(DbaseUtils.LetterFlags.PrintAsInsert);
            }
        }

        /// <summary>
        /// identifier of the organisation that created the letter
        /// </summary>
        public int OrganisationID { get; set; }

        /// <summary>
        /// Email address of recipient - to be removed
        /// </summary>
        public string RecipientEmailAddress { get; set; }

        /// <summary>
        /// Path to letter on cache, available if we are on the backup server - to be removed
        /// </summary>
        public string CachePath { get; set; }

        /// <summary>
        /// Gets/sets the list of attachments to this letter
        /// </summary>
        public List<FenveviaAttachmentInfo> Attachments { get; set; }

        /// <summary>
        /// Gets/sets the identity of the batch this letter is part of
        /// </summary>
        public int BatchID { get; set; }

        /// <summary>
        /// Gets/sets the return code written in from the response file when the letter has been returned
        /// </summary>
        public DbaseUtils.LetterReturnCodes ReturnCode { get; set; }

        public long CombineHash { get; set; }

        public object Tag { get; set; }

        public string SubmitCode { get; set; }

        #endregion Properties



        #region Methods

        /// <summary>
        /// Create a copy of this object and references to it's contained objects.
        /// </summary>
        /// <param name="_bCopyPdfFile"></param> ///
        /// <returns></returns>
        /// <remarks></remarks>
        public FenveviaLetterInfo DeepCopy(bool _bCopyPdfFile = false)
        {
            // The clone copies m_Flags, which covers Paper and every flag. Reference fields are
            // shared until deepCopyAdditional replaces them; Tag stays shared.
            var LI = (FenveviaLetterInfo) MemberwiseClone();
            deepCopyAdditional(this, LI, _bCopyPdfFile);
            return LI;
        }

        /// <summary>
        /// The Utils.DeepCopy function cannot handle references to other objects - this
        /// adds up-to one level of dept, copying Addresses, PageSize and Attachments
        /// </summary>
        /// <param name="_src"></param>
        /// <param name="_dest"></param>
        /// <param name="_bCopyPdfFile"></param>
        protected void deepCopyAdditional(FenveviaLetterInfo _src, FenveviaLetterInfo _dest, bool _bCopyPdfFile)
        {
            _dest.Address = _src.Address != null ? _src.Address.DeepCopy() : null;
            _dest.Paper = _src.Paper != null ? new FenveviaPaperInfo(_src.Paper.Size, _src.Paper.Orientation) : new FenveviaPaperInfo(FenveviaPaperSize.A4, FenveviaPaperOrientation.Portrait);

            _dest.Attachments = new List<FenveviaAttachmentInfo>();
            // A new list, but the attachment objects in it are the same ones the source holds.
            _dest.Attachments.AddRange(_src.Attachments);

            // With _bCopyPdfFile the copy gets its own temp file, so replacing or deleting one
            // file leaves the other intact. Otherwise both objects point at the same path.
            if (_bCopyPdfFile && _src.PdfFileName.NotEmpty() && File.Exists(_src.PdfFileName))
            {
                _dest.PdfFileName = Utils.GetLocalTempFileName(".pdf");
                File.Copy(_src.PdfFileName, _dest.PdfFileName);
            }
        }

        /// <summary>
        /// Override ToString to output the LETTER ID only to the TextWriter object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ID.ToString();
        }

        /// <summary>
        /// Copies the information from a new-style DataReader (as created by dbo.AddOrUpdateLetter) to
        /// legacy class fields
        /// </summary>
        /// <param name="_sqlReader"></param>
        /// <param name="_bFull">Set FALSE to only copy fields that existed before the 4.2 merge</param>
        public void LoadFromReader(SqlDataReader _sqlReader, bool _bFull = true)
        {
            try
            {
                // UniqueID and CombineHash are unboxed directly, so each must be a non-null
                // bigint. Anything else throws, and the exception is logged and rethrown.
                ID = (long)_sqlReader["UniqueID"];

                Type = (DbaseUtils.LetterTypes)_sqlReader.SafeInt("TypeID");
                Status = (DbaseUtils.LetterStatus)_sqlReader.SafeInt("StatusID");

                string sAddress = _sqlReader.SafeString("RecipientAddress");
                // The postcode is joined to the address with ToStringSeparator so both pass in one
                // string.
                Address = new FenveviaAddressInfo(sAddress + FenveviaAddressInfo.ToStringSeparator + _sqlReader.SafeString("Postcode"), 0, "", "")
                {
                    SSC = _sqlReader.SafeString("SSC"),
                    DPS = _sqlReader.SafeString("DPS"),
                    Zone = _sqlReader.SafeChar("Zone")
                };

                // Assigning m_Flags also sets Paper, Simplex and every flag property, since they
                // all read it.
                m_Flags     = _sqlReader.SafeInt("LetterFlags");

                Colour      = _sqlReader.SafeBool("Colour");
                FirstClass  = _sqlReader.SafeBool("FirstClass");
                Pages       = _sqlReader.SafeInt("SideCount");
                Supplements = _sqlReader.SafeInt("Supplements");

                TemplateID  = _sqlReader.SafeInt("TemplateID");
                OutputID    = _sqlReader.SafeInt("OutputID");
                OrganisationID = _sqlReader.SafeInt("OrganisationID");
                // Body is stored as binary and decoded with code page 1252, the same encoding
                // SaveToDbase writes.
                PdfFileName    = Encoding.GetEncoding(1252).GetString((byte[])_sqlReader.GetSqlBinary((_sqlReader.GetOrdinal("Body"))));
                CombineHash = (long)_sqlReader["CombineHash"];
                RequiredSheets = _sqlReader.SafeInt("RequiredSheets");
                RecipientEmailAddress = _sqlReader.SafeString("RecipientEmail");
                SubmitCode = _sqlReader.SafeString("SubmitCode");

                // BatchID and ReturnCode are read only when the result set has those columns.
                if (_sqlReader.HasColumn("BatchID"))
                    BatchID = _sqlReader.SafeInt("BatchID");

                // With _bFull false the name, template, sending-user and date fields keep their
                // previous values.
                if (_bFull)
                {
                    Name            = _sqlReader.SafeString("LetterName");

                    TemplateName    = _sqlReader.SafeString("TemplateName");

                    SendingUserID   = _sqlReader.SafeInt("SendingUserID");
                    SendingUsername = _sqlReader.SafeString("SendingUsername");
                    SendingUserFullName = _sqlReader.SafeString("SendingUser");

                    CreatedDate     = _sqlReader.SafeDateTime("CreatedDate");
                    PrintedDate     = _sqlReader.SafeDateTime("PrintedDate");

                    if(_sqlReader.HasColumn("ReturnCode"))
                    {
                        ReturnCode = (DbaseUtils.LetterReturnCodes)_sqlReader.SafeInt("ReturnCode");
                        ReturnedDate = _sqlReader.SafeDateTime("ReturnedDate");
                    }
                }
            }
            catch (Exception exception)
            {
                FenveviaTracer.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// Load the legacy properties from the database
        /// </summary>
        /// <param name="_dBase"></param>
        public void LoadFromDbase(FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace("()");

            // m_bDetailsLoaded is also set by LoadAttachmentsFromDbase and LoadFromPdfFile. After
            // any of those, this method does nothing.
            if (!m_bDetailsLoaded)
            {
                var bDatabaseSuccess        = false;
                var iDatabaseConnectRetries = 0;
                SqlCommand cmd = null;

                while (!bDatabaseSuccess && iDatabaseConnectRetries < FenveviaDatabase.MAX_SQL_RETRIES)
                {
                    cmd = new SqlCommand("dbo.GetLetterDetails", _dBase.Connection)
                    {
                        CommandType = CommandType.StoredProcedure
                    };

                    cmd.Parameters.AddParameter("@LetterID", SqlDbType.BigInt, ID);

                    SqlDataReader reader = null;

                    try
                    {
                        FenveviaTracer.Trace(cmd);
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            LoadFromReader(reader);
                        }

                        // Set even when no row was found, so a missing letter is not queried
                        // again.
                        m_bDetailsLoaded = true;
                        bDatabaseSuccess = true;
                    }
                    catch (SqlException exSql)
                    {
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }

                        FenveviaDatabase.WaitAndRetry(exSql, ref iDatabaseConnectRetries, cmd.CommandText);
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                    }
                }
            }

            FenveviaTracer.Trace("() - return");
        }

        public void LoadAttachmentsFromDbase(FenveviaDatabase _dBase, bool _bXmlOnly = false)
        {
            FenveviaTracer.Trace("(_bXmlOnly={0})", _bXmlOnly);

            bool bDatabaseSuccess = false;
            int iDatabaseConnectRetries = 0;
            while (!bDatabaseSuccess && iDatabaseConnectRetries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                var cmd = new SqlCommand("dbo.GetLetterInserts", _dBase.Connection) { CommandType = CommandType.StoredProcedure };
                cmd.Parameters.AddParameter("@LetterID", SqlDbType.BigInt, ID);

                SqlDataReader reader = null;
                try
                {
                    // Cleared on each attempt so a retry does not add the same attachments twice.
                    Attachments.Clear();
                    FenveviaTracer.Trace(cmd);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var att = new FenveviaAttachmentInfo("", OrganisationID);
                        att.LoadAttachmentFromReader(reader, _bXmlOnly, false, Status == DbaseUtils.LetterStatus.Archived);
                        Attachments.Add(att);
                    }

                    m_bDetailsLoaded = true;
                    bDatabaseSuccess = true;
                }
                catch (SqlException exSql)
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    FenveviaDatabase.WaitAndRetry(exSql, ref iDatabaseConnectRetries, cmd.CommandText);
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }

            FenveviaTracer.Trace("() - return {0} attachments loaded", Attachments.Count);
        }

        /// <summary>
        ///   Load the legacy properties from the database
        /// </summary>
        private void LoadFromDbase()
        {
            FenveviaTracer.Trace("()");

            // Opens a connection of its own only when details are not loaded yet, and always
            // closes it.
            if (!m_bDetailsLoaded)
            {
                FenveviaDatabase DB = null;
                try
                {
                    DB = FenveviaDatabase.Open();
                    LoadFromDbase(DB);
                }
                finally
                {
                    FenveviaDatabase.Close(DB);
                }
            }

            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Executes the stored procedure SaveLetters to write this FenveviaLetterInfo object to the database.
        /// </summary>
        /// <param name="_UserStatusID">
        /// Identifier of user that sent this letter, or 
        /// DbaseUtils.USER_NOT_LOGGED_IN (i.e.  -1) IF not sent via asp interface client
        /// </param>
        /// <param name="_dBase"></param>
        /// <param name="_bDontChangeStatus">Set TRUE to stop SaveLetters changing the status (Status 
        /// is set from DbaseUtils.UpdateOutputDriver when letter is printed/mailed)</param>
        public long SaveToDbase(DbaseUtils.UserStatus _UserStatusID, FenveviaDatabase _dBase, bool _bDontChangeStatus = false)
        {
            // ID is replaced by the procedure's return value. If every attempt fails, ID keeps its
            // previous value and is returned unchanged.
            FenveviaTracer.Trace("(UserStatusID={0})", _UserStatusID);

            var bDatabaseSuccess = false;
            var iDatabaseConnectRetries = 0;
            SqlCommand cmd = null;

            while (!bDatabaseSuccess && iDatabaseConnectRetries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    cmd = new SqlCommand("dbo.AddOrUpdateLetter", _dBase.Connection) { CommandType = CommandType.StoredProcedure };

                    cmd.Parameters.AddParameter("@AdminLevel", SqlDbType.Int, (int) _UserStatusID);

                    cmd.Parameters.AddParameter("@LetterID", SqlDbType.BigInt, ID);
                    // Empty or zero optional values (Name, RecipientEmail, CombineHash,
                    // SubmitCode, ReturnCode) are not sent at all.
                    if (Name.NotEmpty())
                        cmd.Parameters.AddParameter("@Name", SqlDbType.VarChar, Name);
                    cmd.Parameters.AddParameter("@TypeID", SqlDbType.Int, (int) Type);
                    // With _bDontChangeStatus the Unchanged status is sent in place of Status.
                    cmd.Parameters.AddParameter("@StatusID", SqlDbType.Int, (int) (_bDontChangeStatus ? DbaseUtils.LetterStatus.Unchanged : Status));
                    cmd.Parameters.AddParameter("@UserID", SqlDbType.BigInt, SendingUserID);
                    cmd.Parameters.AddParameter("@OrganisationID", SqlDbType.BigInt, OrganisationID);


                    // must set the sql parameter manually as it is a longtext field and would have been converted to a ntext field
                    var bodyBytes = Encoding.GetEncoding(1252).GetBytes(Body);
                    cmd.Parameters.Add(new SqlParameter("@Body", SqlDbType.VarBinary));
                    // Code page 1252 is single-byte, so Body.Length equals the byte count.
                    // Example: a 40-character path gives 40 bytes.
                    cmd.Parameters["@Body"].Size = Body.Length;
                    cmd.Parameters["@Body"].Value = bodyBytes;

                    cmd.Parameters.AddParameter("@RecipientName", SqlDbType.VarChar, Address != null ? Utils.DecodeHTML(Address.Recipient) : "");
                    cmd.Parameters.AddParameter("@RecipientAddress", SqlDbType.VarChar, Address != null ? Utils.DecodeHTML(Address.ToString("-P")) : "");
                    cmd.Parameters.AddParameter("@PostCode", SqlDbType.VarChar, Address != null ? Utils.DecodeHTML(Address.PostCode) : "");
                    cmd.Parameters.AddParameter("@SSC", SqlDbType.VarChar, Address != null ? Address.SSC : "");
                    // Zone is boxed so that both branches of the conditional have the same type.
                    cmd.Parameters.AddParameter("@Zone", SqlDbType.VarChar, Address != null ? (object) Address.Zone : "");
                    cmd.Parameters.AddParameter("@DPS", SqlDbType.VarChar, Address != null ? Address.DPS : "");
                    cmd.Parameters.AddParameter("@TemplateID", SqlDbType.Int, TemplateID);
                    cmd.Parameters.AddParameter("@OutputID", SqlDbType.Int, OutputID);
                    cmd.Parameters.AddParameter("@Colour", SqlDbType.Bit, Colour ? 1 : 0);
                    cmd.Parameters.AddParameter("@FirstClass", SqlDbType.Bit, FirstClass ? 1 : 0);

                    cmd.Parameters.AddParameter("@LetterFlags", SqlDbType.Int, m_Flags);

                    if (RecipientEmailAddress.NotEmpty())
                        cmd.Parameters.AddParameter("@RecipientEmail", SqlDbType.VarChar, RecipientEmailAddress);

                    cmd.Parameters.AddParameter("@Pages", SqlDbType.Int, Pages);
                    cmd.Parameters.AddParameter("@RequiredSheets", SqlDbType.Int, RequiredSheets);
                    cmd.Parameters.AddParameter("@Supplements", SqlDbType.Int, Supplements);

                    if (CombineHash != 0)
                        cmd.Parameters.AddParameter("@CombineHash", SqlDbType.BigInt, CombineHash);
                    if (SubmitCode.NotEmpty())
                        cmd.Parameters.AddParameter("@SubmitCode", SqlDbType.VarChar, SubmitCode);
                    if(ReturnCode != 0)
                        cmd.Parameters.AddParameter("@ReturnCode", SqlDbType.Int, (int) ReturnCode);

                    cmd.Parameters.Add(new SqlParameter("@UniqueID", SqlDbType.BigInt));
                    cmd.Parameters["@UniqueID"].Direction = ParameterDirection.ReturnValue;

                    FenveviaTracer.Trace(cmd);
                    cmd.ExecuteNonQuery();

                    ID = Convert.ToInt64(cmd.Parameters["@UniqueID"].Value);

                    bDatabaseSuccess = true;
                }
                catch (SqlException exSql)
                {
                    FenveviaDatabase.WaitAndRetry(exSql, ref iDatabaseConnectRetries, cmd.CommandText);
                }
            }

            FenveviaTracer.Trace("() - returns {0}", ID);
            return ID;
        }

        /// <summary>
        /// For duplex letters, each PDF attachment must start on a fresh sheet, so an odd side
        /// count is padded by one first. Example: a duplex letter of 3 sides plus a 2-page
        /// attachment gives 4+2=6 sides and 3 sheets. Attachments used as background are skipped.
        /// Template attachments count whether or not they are used as background.
        /// </summary>
        public void SetRequiredSheets(FenveviaTemplateInfo _TPI)
        {
            int iPages = Pages;
            foreach (var ai in Attachments)
            {
                if (ai.Type == DbaseUtils.LetterTypes.PDF && !ai.UseAsBackground)
                {
                    if (!Simplex && iPages.IsOdd())
                        ++iPages;

                    iPages += ai.Pages;
                }
            }

            if (_TPI != null)
            {
                foreach (var ai in _TPI.Attachments)
                {
                    if (ai.Type == DbaseUtils.LetterTypes.PDF)
                    {
                        if (!Simplex && iPages.IsOdd())
                            ++iPages;

                        iPages += ai.Pages;
                    }
                }
            }

            // Rounds up for duplex: 7 sides need 4 sheets. For simplex, sheets equal sides. Pages
            // keeps the padded count.
            RequiredSheets = (Simplex) ? iPages : (iPages + 1) / 2;
            Pages = iPages;
        }

        /// <summary>
        /// _sProcessStage must be "onPreSubmit", "onSubmit" or "onRelease". Any other value calls
        /// nothing but still counts each XML attachment. Template XML attachments are handled as
        /// copies, so the template is unchanged and the copies are not kept in Attachments.
        /// </summary>
        public void ProcessXmlAttachments(string _sProcessStage, FenveviaTemplateInfo _TPI = null)
        {
            FenveviaTracer.Trace("(_sProcessStage={0})", _sProcessStage);

            int iNumAttachmentsProcessed = 0;
            var lstAttachments = new List<FenveviaAttachmentInfo>();
            lstAttachments.AddRange(Attachments);
            // The letter's own XML attachments are given this letter as Parent in place.
            foreach (var ai in Attachments) { if (ai.Type == DbaseUtils.LetterTypes.XML) ai.Parent = this; }

            if (_TPI != null)
            {
                foreach (var ai in _TPI.Attachments)
                {
                    if (ai.Type == DbaseUtils.LetterTypes.XML)
                    {
                        var aiCopy = (FenveviaAttachmentInfo) ai.DeepCopy(false);
                        aiCopy.Parent = this;
                        lstAttachments.Add(aiCopy);
                    }
                }
            }

            foreach (var ai in lstAttachments) {
                if (ai.Type == DbaseUtils.LetterTypes.XML)
                {
                    try
                    {
                        if (_sProcessStage == "onPreSubmit") 
                            ai.OnPreSubmit();
                        else if (_sProcessStage == "onSubmit") 
                            ai.OnSubmit();
                        else if (_sProcessStage == "onRelease") 
                            ai.OnRelease();

                        ++iNumAttachmentsProcessed;
                    }
                    catch (FenveviaPostLetterException exPost)
                    {
                        FenveviaTracer.Error(exPost);
                        throw;
                    }
                    catch (Exception exception)
                    {
                        FenveviaTracer.Error(exception);
                    }
                }
            }

            FenveviaTracer.Trace("() - return, {0} attachments processed", iNumAttachmentsProcessed);
        }

        /// <summary>
        /// Write the attached docs that are associated with this letter.
        /// </summary>
        public void SaveAttachmentsToDbase(bool _bFirstIsCustom, FenveviaDatabase _dBase)
        {
            // Three steps in order: flag the stored inserts for deletion, save each current
            // attachment, then delete the rows still flagged. The later steps run even if the
            // first one used up its retries.
            FenveviaTracer.Trace("(_bFirstIsCustom={0})", _bFirstIsCustom);

            bool bDatabaseSuccess = false;
            int iDatabaseConnectRetries = 0;
            SqlCommand cmd = null;

            while (!bDatabaseSuccess && iDatabaseConnectRetries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    cmd = new SqlCommand("dbo.FlagLetterInsertsForDeletion", _dBase.Connection) { CommandType = CommandType.StoredProcedure };
                    cmd.Parameters.AddParameter("@LetterID", SqlDbType.BigInt, ID);

                    FenveviaTracer.Trace(cmd);
                    cmd.ExecuteNonQuery();

                    bDatabaseSuccess = true;
                }
                catch (SqlException exSql)
                {
                    FenveviaDatabase.WaitAndRetry(exSql, ref iDatabaseConnectRetries, cmd.CommandText);
                }
            }

            for (var i = 0; i < Attachments.Count; ++i)
            {
                // Null entries are skipped.
                if (Attachments[i] != null)
                    Attachments[i].SaveAttachmentToDbase(ID, _dBase, false);
            }

            bDatabaseSuccess = false;
            iDatabaseConnectRetries = 0;
            cmd = null;

            while (!bDatabaseSuccess && iDatabaseConnectRetries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    cmd = new SqlCommand("dbo.DeleteLetterInsertsMarkedAsDeletePending", _dBase.Connection) { CommandType = CommandType.StoredProcedure };
                    cmd.Parameters.AddParameter("@LetterID", SqlDbType.BigInt, ID);
                    cmd.ExecuteNonQuery();
                    bDatabaseSuccess = true;
                }
                catch (SqlException exSql)
                {
                    FenveviaDatabase.WaitAndRetry(exSql, ref iDatabaseConnectRetries, cmd.CommandText);
                }
            }

            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Loads the information from the associated PDF file. Use instead of LoadPageProperties when
        /// parsing a letter from the BETA-CORE DbaseUtils.BETA.NET server, or after adding/combining attachments
        /// </summary>
        /// <param name="_bReadAddress">If TRUE, will attempt to read address form on letter</param>
        /// <param name="_dBase">Database since will need envelope type</param>
        /// <returns></returns>
        public void LoadFromPdfFile(bool _bReadAddress = false, FenveviaDatabase _dBase = null)
        {
            FenveviaTracer.Trace("()");

            // Does nothing when details are already loaded or the file is missing. Paper is taken
            // from page 1.
            if(!m_bDetailsLoaded && File.Exists(PdfFileName))
            {
                PdfReader pdfRead = null;
                try
                {
                    pdfRead = Utils.CreatePdfReaderFromRandomAccessFileOrArray(PdfFileName, true);
                    Pages = pdfRead.NumberOfPages;

                    Paper = new FenveviaPaperInfo(pdfRead.GetPageSizeWithRotation(1));
                    // Throws FenveviaDifferentPaperException when any page differs from page 1.
                    // The letter is then not marked loaded, and Name and Type stay as they were.
                    CheckAllPageSizes(Paper);

                    Name = Path.GetFileName(PdfFileName);

                    Type = DbaseUtils.LetterTypes.PDF;

                    var sAddress = PdfMetaData.Get(pdfRead, PdfMetaData.KEY_ADDRESS);
                    // An address stored in the PDF metadata takes priority. Otherwise it is read
                    // from page 1 inside the box of envelope 1 for this organisation, and only
                    // when a database is given.
                    if (sAddress.NotEmpty())
                    {
                        Address = new FenveviaAddressInfo( sAddress, 0, "", "");
                    }
                    else if (_bReadAddress && _dBase != null)
                    {
                        var env = new FenveviaEnvelopeInfo(1, OrganisationID);
                        env.LoadFromDbase(_dBase);
                        Address = new FenveviaAddressInfo(pdfRead, 1, env.Box, 0);
                    }
                }
                finally
                {
                    if(pdfRead != null)
                        pdfRead.Close();
                }
                m_bDetailsLoaded = true;
            }

            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// This deletes the PDF attached to this letter and removes it from the database.
        /// 
        /// It is used if a letter is routed to documentum, it is not yet known what LETTERS-QUEUE will
        /// do with the letter - UMS may store it and re-send LETTERS-QUEUE if there are formatting
        /// issues - hence we don't want to leave a copy hanging around!
        /// </summary>
        /// <param name="_UserID"></param>
        /// <param name="_UserStatusID"></param>
        /// <param name="_dBase"></param>
        /// <remarks></remarks>
        public void DeleteLetter(int _UserID, DbaseUtils.UserStatus _UserStatusID, FenveviaDatabase _dBase)
        {
            try
            {
                // Has no effect if details were already loaded. All errors are logged rather than
                // thrown. The file is deleted only after the database delete succeeded.
                LoadFromDbase(_dBase);  // <-- in case UserID not set

                _dBase.DeleteLetter(_UserID, ID);

                if (Type == DbaseUtils.LetterTypes.PDF)
                {
                    File.Delete(PdfFileName);                  //1. Delete File
                }
            }
            catch (Exception exception)
            {
                FenveviaTracer.Error(exception);
            }
        }

        #region Checking and Restruturing Pages
        /// <summary>
        /// Unlike LoadFromPdfFile, this does not check the other pages and logs errors instead of
        /// throwing them.
        /// </summary>
        public void GetPaperSizeAndPageCountFromPdfFile()
        {
            PdfReader pdfRead = null;
            try
            {
                pdfRead = new PdfReader(PdfFileName);
                Paper = new FenveviaPaperInfo(pdfRead.GetPageSizeWithRotation(1));
                Pages = pdfRead.NumberOfPages;
            }
            catch (Exception exception)
            {
                FenveviaTracer.Error(exception);
            }
            finally
            {
                if(pdfRead != null)
                    pdfRead.Close();
            }
        }


        public void CheckAllPageSizes(FenveviaPaperInfo _requiredSize = null)
        {
            PdfReader pdfRead = null;
            try
            {
                pdfRead = Utils.CreatePdfReaderFromRandomAccessFileOrArray(PdfFileName, true);
                CheckAllPageSizes(pdfRead, _requiredSize);
            }
            finally
            {
                if(pdfRead != null)
                    pdfRead.Close();
            }
        }

        public void CheckAllPageSizes(PdfReader _pdfReader, FenveviaPaperInfo _requiredSize = null)
        {
            FenveviaTracer.Trace("(requiredSize={0})", _requiredSize != null ? _requiredSize.ToString() : "(null)");

            // Pages is set before the check, so it is updated even when the check throws. A null
            // _requiredSize only counts pages.
            Pages = _pdfReader.NumberOfPages;
            for (int p = 1; p <= _pdfReader.NumberOfPages; p++)
            {
                FenveviaPaperInfo pageSize = new FenveviaPaperInfo(_pdfReader.GetPageSizeWithRotation(p));
                if (_requiredSize != null && !_requiredSize.IsSameSize(pageSize))
                {
                    throw new FenveviaDifferentPaperException(Raldator.LibUtils.Properties.Resources.Letter_All_Pages_Must_Be + " " + _requiredSize.Size);
                }
            }

            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Address must not be null. Only page 1 is stamped, into a new temp file that then
        /// replaces the letter file. With no envelope ID, envelope 1 of organisation 1 is used.
        /// </summary>
        public void StampAddress(int _EnvelopeID, bool _bPrintSSC, bool _bPrintUID, DbaseUtils.SortBarcode _barcode, FenveviaDatabase _dBase, char _cMmClass, string _sReplaceSCID = null, bool _bDrawAddressBox = false)
        {
            FenveviaTracer.Trace("(EnvelopeID={0}, drawSSC={1}, DrawUID={2}, barcode={3}, cMmClass={4})", _EnvelopeID, _bPrintSSC, _bPrintUID, _barcode, _cMmClass);

            string sOutFilename = Utils.GetLocalTempFileName(".pdf");

            PdfReader pdfreader = null;
            PdfStamper pdfstamper = null;
            Document document= new Document();
            try
            {
                pdfreader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(PdfFileName, true);
                pdfstamper = new PdfStamper(pdfreader, new FileStream(sOutFilename, FileMode.Create));

                if (Address.Envelope == null)
                {
                    FenveviaEnvelopeInfo envelope = (_EnvelopeID > 0) ? new FenveviaEnvelopeInfo(_EnvelopeID, OrganisationID) : new FenveviaEnvelopeInfo(1, 1);
                    envelope.LoadFromDbase(_dBase);
                    Address.Envelope = envelope;
                }

                var cb = pdfstamper.GetOverContent(1);
                Address.StampOntoPdf(cb, Paper, true, _bPrintSSC, _bPrintUID, _barcode, ID, _cMmClass, _sReplaceSCID, _bDrawAddressBox);               
            }
            catch (Exception exception)
            {
                FenveviaTracer.Error(exception);
                throw;
            }
            finally
            {
                // The stamper is closed before the reader, and both are closed before
                // ReplaceLetterFile, so the old file is no longer open when it is deleted.
                if (pdfstamper != null)
                    pdfstamper.Close();

                if (pdfreader != null)
                    pdfreader.Close();
            }

            // Not reached when stamping throws, so the letter keeps its original file.
            ReplaceLetterFile(sOutFilename);

            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Address must not be null. The result replaces the letter file the same way StampAddress
        /// does.
        /// </summary>
        public void WriteAddressMetadata(string _serverID)
        {
            FenveviaTracer.Trace("()");

            var sOutFilename = Utils.GetLocalTempFileName(".pdf");

            PdfReader pdfreader = null;
            PdfStamper pdfstamper = null;
            try
            {
                pdfreader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(PdfFileName, true);
                pdfstamper = new PdfStamper(pdfreader, new FileStream(sOutFilename, FileMode.Create));

                var metadata = new Dictionary<string, string>();
                metadata.Add(PdfMetaData.KEY_ADDRESS, Address.ToString());
                metadata.Add(PdfMetaData.KEY_SSC, Address.SSC);
                metadata.Add(PdfMetaData.KEY_DPS, Address.DPS);
                metadata.Add(PdfMetaData.KEY_ZONE, Address.Zone.ToString());

                metadata.Add(PdfMetaData.KEY_ORIGINALSERVERID, _serverID);
                metadata.Add(PdfMetaData.KEY_ORIGINALLETTERID, ID.ToString());
                metadata.Add(PdfMetaData.KEY_ORIGINALTEMPLATEID, TemplateID.ToString());
                metadata.Add(PdfMetaData.KEY_ORIGINALUSERID, SendingUserID.ToString());
                metadata.Add(PdfMetaData.KEY_ORIGINALORGANISATIONID, OrganisationID.ToString());

                PdfMetaData.Put(pdfreader, pdfstamper, metadata);
            }
            catch (Exception exception)
            {
                FenveviaTracer.Error(exception);
                throw;
            }
            finally
            {
                if (pdfstamper != null)
                    pdfstamper.Close();

                if (pdfreader != null)
                    pdfreader.Close();
            }

            ReplaceLetterFile(sOutFilename);

            FenveviaTracer.Trace("() - return");
        }
        #endregion Page Manipulation

        #region File and Attachment Manipulation
        /// <summary>
        /// The letter's own file goes first, followed by each PDF attachment that is not a
        /// background. An attachment whose page size differs throws
        /// FenveviaUnsupportedPaperException. With no such attachments the file and Pages are left
        /// untouched.
        /// </summary>
        public void AppendAttachmentsToFile(FenveviaLetterInfo[] _asAttachments, bool _bSimplex = false)
        {
            FenveviaTracer.Trace("(asAttachments=[{0}], bSimplex={1})", _asAttachments.Length, _bSimplex);

            var filelist = new List<string>();
            int totalpages = 0;

            // add original email to be first in concat list
            filelist.Add(PdfFileName);

            // add attachments
            foreach (var LI in _asAttachments)
            {
                if (LI.Type == DbaseUtils.LetterTypes.PDF && !LI.UseAsBackground)
                {
                    // Does nothing for an attachment already marked loaded, so its Paper and Pages
                    // must already be set.
                    LI.LoadFromPdfFile();
                    if (!LI.Paper.IsSameSize(Paper))
                    {
                        throw new FenveviaUnsupportedPaperException(Raldator.LibUtils.Properties.Resources.Letter_Attachments_Same_Size_Original_Letter);
                    }
                    filelist.Add(LI.PdfFileName);
                    totalpages += LI.Pages;
                }
            }

            var sOutFilename = Utils.GetLocalTempFileName(".pdf");
            
            if (filelist.Count > 1)
            {
                Pages = PdfPrintUtils.ConcatenateFiles(sOutFilename, filelist.ToArray(), _bSimplex);

                ReplaceLetterFile(sOutFilename);
            }

            FenveviaTracer.Trace("() - return");
        }

        public void MoveLetterFile(string _sNewName)
        {
            FenveviaTracer.Trace("(sNewName={0})", _sNewName);

            // Files that come from LYN are automatically stored on the form server
            // for their lifetime so that Amend and Resend no longer require a redirect
            // to lyn (metadata is attached in the library and read by the form server)
            if (Type == DbaseUtils.LetterTypes.PDF)
            {
                // Only PDF letters are moved; for other types PdfFileName is not changed.
                Utils.FileForceMove(PdfFileName, _sNewName);
                PdfFileName = _sNewName;
            }
            FenveviaTracer.Trace("() - return");
        }

        public void ReplaceLetterFile(string _sNewName)
        {
            FenveviaTracer.Trace("(sNewName={0})", _sNewName);

            // Files that come from LYN are automatically stored on the form server
            // for their lifetime so that Amend and Resend no longer require a redirect
            // to lyn (metadata is attached in the library and read by the form server)
            if (Type == DbaseUtils.LetterTypes.PDF)
            {
                try
                {
                    // A failed delete is only logged, and the new path is used anyway. For non-PDF
                    // letters nothing changes and the new file is left where it is.
                    File.Delete(PdfFileName);
                }
                catch (Exception exception)
                {
                    FenveviaTracer.Error(exception);
                }

                PdfFileName = _sNewName;
            }
            FenveviaTracer.Trace("() - return");
        }

        // submit codes from the librarys barcode stamp (in the corner of the page) are required
        // when a letter is submitted. This stamps them onto the file name.
        public void MoveFileToLettersFolder(int _OrgID)
        {
            FenveviaTracer.Trace("(OrgID={0})", _OrgID);

            // The submit code is added to the file name before the move, so the name in the
            // letters folder carries it.
            var sNewPath = Utils.AppendSubmitCodeToFilename(PdfFileName, SubmitCode);

            // Move the file to the server letters folder
            MoveLetterFile(Path.Combine(ProductSettings.GetLettersFolder(_OrgID), Path.GetFileName(sNewPath)));

            FenveviaTracer.Trace("() - return");
        }
        #endregion File and Attachment Manipulation

        public static int DeleteLetterFiles(FenveviaLetterInfo[] _aLetters)
        {
            FenveviaTracer.Trace("([_aLetters={0}])", _aLetters.Length);
            int iDeleted = 0;

            foreach (var LI in _aLetters)
            {
                if (LI.Type == DbaseUtils.LetterTypes.PDF)
                {
                    try
                    {
                        File.Delete(LI.PdfFileName);
                        // File.Delete does not throw for a missing file, so missing files are
                        // counted as deleted too.
                        ++iDeleted;
                    }
                    catch (Exception exception)
                    {
                        FenveviaTracer.Info(exception.Message);
                    }
                }
            }

            FenveviaTracer.Trace("() - returns {0}", iDeleted);
            return iDeleted;
        }
        #endregion Methods

        #region Static
        #region Letter Retrieval
        /// <summary>
        /// Retrieve a letter from the database by searching using the
        /// mail box and postcode.
        /// </summary>
        /// <param name="LI">
        /// LetterInfo structure with the postcode and mailbox parameters.
        /// </param>
        /// <param name="_dBase">
        /// Open DbaseUtils.BETA.net database connection object
        /// </param>
        /// <returns>
        /// The LetterID of the first matching letter, or NULL if no letters match.
        /// </returns>
        /// <remarks>
        /// Called by FenveviaLetterInfo.Add to check if it is being called again. This is required because
        /// there is a bug that causes it to be called repeatedly in response to a single request.
        /// </remarks>
        public static FenveviaLetterInfo GetLetterBySubmitCode(FenveviaLetterInfo _LI, FenveviaDatabase _dBase)
        {
            // Returns the first matching letter, or null when none matches or on any error, which
            // is logged.
            FenveviaLetterInfo LI = null;

            FenveviaTracer.Trace("([SubmitCode={0}, PostCode={1}])", _LI.SubmitCode, _LI.Address != null ? _LI.Address.PostCode : "(null)");
            try
            {
                SqlCommand cmd = null;
                SqlDataReader drLetters = null;

                bool bDatabaseSuccess = false; int iDatabaseConnectRetries = 0;
                while (!bDatabaseSuccess && iDatabaseConnectRetries < FenveviaDatabase.MAX_SQL_RETRIES)
                {
                    try
                    {
                        cmd = new SqlCommand("dbo.GetLetterBySubmitCode", _dBase.Connection) { CommandType = CommandType.StoredProcedure };
                        cmd.Parameters.AddParameter("@SubmitCode", SqlDbType.VarChar, _LI.SubmitCode);

                        // Without a postcode the match is on the submit code alone.
                        if (_LI.Address != null && _LI.Address.PostCode.NotEmpty())
                            cmd.Parameters.AddParameter("@PostCode", SqlDbType.VarChar, _LI.Address.PostCode);

                        FenveviaTracer.Trace(cmd);
                        drLetters = cmd.ExecuteReader();
                        if (drLetters.Read())
                        {
                            LI = new FenveviaLetterInfo();
                            LI.LoadFromReader(drLetters);
                        }
                        
                        bDatabaseSuccess = true;
                    }
                    catch (SqlException exSql)
                    {
                        if (drLetters != null)
                        {
                            drLetters.Close();
                            drLetters = null;
                        }

                        FenveviaDatabase.WaitAndRetry(exSql, ref iDatabaseConnectRetries, cmd.CommandText);
                    }
                    finally
                    {
                        if (drLetters != null)
                            drLetters.Close();
                    }
                }
            }
            catch(Exception exception)
            {
                FenveviaTracer.Error(exception);
            }

            FenveviaTracer.Trace("() - returns ID={0}", LI != null ? LI.ToString() : "(null)");
            return LI;
        }

        #endregion Letter Retrieval
        #endregion Static
    }
}
