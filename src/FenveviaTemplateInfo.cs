/*
 * Holds one letter template's settings for an organisation and moves them between SQL Server
 * stored procedures, in-memory properties and an XML-style attribute string. Many yes/no options
 * are packed into the single integer m_Flags. The constructors, the flag setters, LoadFromReader
 * and CreateDefaultTemplate build that value, and SaveToDbase writes it back as @TemplateFlags. A
 * caller usually constructs with an ID or a title and then calls LoadFromDbase, which resolves a
 * missing ID from the title, runs GetTemplateDetails and fills fields through LoadFromReader.
 * Attachments come separately from GetTemplateInserts, and the details, attachment and
 * template-save calls retry on SqlException through FenveviaDatabase.WaitAndRetry.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;


namespace Raldator.LibUtils
{
    [Serializable]
    public class FenveviaTemplateInfo
    {
        /// <summary>
        /// Upper limit used as the default MaxSheets in the constructor; LoadFromReader replaces it
        /// with the stored value.
        /// </summary>
        public const int MAX_SHEETS = 99;

        /// <summary>
        /// Names of the two built-in templates; IsBuiltInTemplate compares a name against these.
        /// </summary>
        public static string BLANK   = "Blank";
        public static string DEFAULT = "Default (address only)";
        /// <summary>
        /// Element and attribute names for the markup that ToXmlString builds.
        /// </summary>
        public const string XML_TEMPLATE = "template";
        public const string XML_ID = "id";
        public const string XML_TITLE = "title";
        public const string XML_BACKNAME = "background";
        public const string XML_MAXSHEETS = "maxsheets";
        public const string XML_ENVNAME = "envelope";
        public const string XML_BODY = "body";
        public const string XML_BOX = "addressbox";
        public const string XML_FLAGS = "flags";

        // data
        protected bool m_bDetailsLoaded = false;
        /// <summary>
        /// One integer carrying both paper bits (from FenveviaPaperInfo.GetPaperFlags) and
        /// TemplateFlags bits; Paper casts the whole value to PaperFlags, so the two bit sets share
        /// this field. m_bDetailsLoaded above makes later LoadFromDbase calls skip the details
        /// query once set.
        /// </summary>
        protected int m_Flags = 0;

        // ctor
        public FenveviaTemplateInfo (int _TemplateID, int _OrganisationID)
        {
            // Sets the defaults that LoadFromReader or the other constructors overwrite; an ID of
            // 0 means the template is not yet known, which LoadFromDbase uses to look the ID up by
            // title.
            ID = _TemplateID;
            OrganisationID = _OrganisationID;
            MaxSheets = MAX_SHEETS; // default
            EnvelopeID = 1;         // default
            Active = false;
            ReadOnly = false;
            BackgroundID = 0;       // none
            CategoryID = 1;         // none
            SelectedOutputID = 0;	// unknown
            // Created empty so LoadAttachmentsFromDbase can Clear and Add, and DeepCopy can
            // AddRange, without null checks.
            Attachments = new List<FenveviaAttachmentInfo>();
            Body = "";              // NOT NULL
        }

        /// <summary>
        /// Title-only form leaves ID at 0, so a later LoadFromDbase resolves the ID through
        /// GetTemplateIDFromTitle.
        /// </summary>
        public FenveviaTemplateInfo (string _sTitle, int _OrganisationID)
            : this (0, _OrganisationID)
        {
            Title = _sTitle;
        }

        public FenveviaTemplateInfo(int _ID, string _sTitle, int _OrganisationID, bool _bActive, bool _bReadOnly,
                               int _EnvelopeID, FenveviaPaperInfo _PI, bool _bAllowClass, bool _bAllowColour, bool _bAllowPlex,
                               bool _bForcePending, bool _bDocumentum, bool _bDefaultSelection, string _sBody,
                               int _SelOutputID, bool _bScheduled, int _CategoryID, bool _bPublic, bool _bSimpleTextExtract,
                               bool bDefaultClass, bool _bDefaultColour, bool _bDefaultPlex)
            : this(_ID, _OrganisationID)
        {
            Title = _sTitle;
            Active = _bActive;
            ReadOnly = _bReadOnly;
            EnvelopeID = _EnvelopeID;
            CategoryID = _CategoryID;
            // Starts from the paper bits, then each true argument ORs in its TemplateFlags bit; a
            // false argument adds nothing. With only _bAllowClass and _bPublic true, m_Flags
            // becomes paper bits | AllowFirstClass | Public.
            m_Flags = _PI.GetPaperFlags();
            m_Flags |= (_bAllowClass ? (int)DbaseUtils.TemplateFlags.AllowFirstClass : 0);
            m_Flags |= (_bAllowColour ? (int)DbaseUtils.TemplateFlags.AllowColour : 0);
            m_Flags |= (_bAllowPlex ? (int)DbaseUtils.TemplateFlags.AllowSimplex : 0);
            m_Flags |= (_bForcePending ? (int)DbaseUtils.TemplateFlags.ForcePending : 0);
            m_Flags |= (_bScheduled ? (int)DbaseUtils.TemplateFlags.Scheduled : 0);
            m_Flags |= (_bDocumentum ? (int)DbaseUtils.TemplateFlags.Documentum : 0);
            m_Flags |= (_bDefaultSelection ? (int)DbaseUtils.TemplateFlags.DefaultSelection : 0);
            m_Flags |= (_bPublic ? (int)DbaseUtils.TemplateFlags.Public : 0);
            m_Flags |= (_bSimpleTextExtract ? (int)DbaseUtils.TemplateFlags.SimpleAddressExtraction : 0);
            m_Flags |= (bDefaultClass ? (int)DbaseUtils.TemplateFlags.DefaultFirstClass : 0);
            m_Flags |= (_bDefaultColour ? (int)DbaseUtils.TemplateFlags.DefaultColour : 0);
            m_Flags |= (_bDefaultPlex ? (int)DbaseUtils.TemplateFlags.DefaultSimplex : 0);
            Body = _sBody;
            SelectedOutputID = _SelOutputID;
        }

        // properties
        public string Title { get; protected set; }
        public int ID { get; protected set; }
        public int OrganisationID { get; protected set; }
        public bool Active { get; protected set; }
        public bool ReadOnly { get; protected set; }
        public int SelectedOutputID { get; set; }
        public int BackgroundID { get; set; }
        public string BackgroundName { get; protected set; }
        public int CategoryID { get; set; }
        public string Body { get; protected set; }
        public int MaxSheets { get; protected set; }
        public int EnvelopeID { get; set; }
        public string EnvelopeName { get; protected set; }

        // the sorry set of individual boolean property access functions derived from the m_Flags bit fields
        // these getters are also available by using the 'Paper' property as a subclassed FenveviaPaperInfo
        public bool AllowFirstClass
        {
            // Reads one bit of m_Flags; the setter stores the int returned by SetFlag or ClearFlag
            // back into m_Flags, since an int cannot be changed in place.
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.AllowFirstClass); }
            set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.TemplateFlags.AllowFirstClass) 
                                  : m_Flags.ClearFlag(DbaseUtils.TemplateFlags.AllowFirstClass); }
        }

        public bool AllowColour
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.AllowColour); }
            set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.TemplateFlags.AllowColour) 
                                  : m_Flags.ClearFlag(DbaseUtils.TemplateFlags.AllowColour); }
        }

        public bool AllowSimplex
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.AllowSimplex); }
            set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.TemplateFlags.AllowSimplex) 
                                  : m_Flags.ClearFlag(DbaseUtils.TemplateFlags.AllowSimplex); }
        }

        /// <summary>
        /// Builds a new FenveviaPaperInfo on every get from a copy of m_Flags, so changes made to
        /// the returned object never reach this template.
        /// </summary>
        public FenveviaPaperInfo Paper 
        { 
            get {
                    return new FenveviaPaperInfo((DbaseUtils.PaperFlags)(m_Flags));
                }
        }

        /// <summary>
        /// Read-only flag; it can change only through the full constructor, LoadFromReader's
        /// whole-field load or CreateDefaultTemplate.
        /// </summary>
        public bool ForcePending
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.ForcePending); }
        }

        public bool Scheduled
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.Scheduled); }
        }

        public bool Documentum
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.Documentum); }
        }

        /// <summary>
        /// No constructor argument sets this bit; LoadFromReader adds it when the envelope's flags
        /// mark a large letter.
        /// </summary>
        public bool LargeLetter
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.LargeLetter); }
        }

        public bool DefaultSelection
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.DefaultSelection); }
        }

        public bool Public
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.Public); }
        }

        public bool SimpleAddressExtraction
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.SimpleAddressExtraction); }
        }

        public bool DefaultFirstClass
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.DefaultFirstClass); }
            set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.TemplateFlags.DefaultFirstClass) 
                                  : m_Flags.ClearFlag(DbaseUtils.TemplateFlags.DefaultFirstClass); }
        }

        public bool DefaultColour
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.DefaultColour); }
            set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.TemplateFlags.DefaultColour) 
                                  : m_Flags.ClearFlag(DbaseUtils.TemplateFlags.DefaultColour);  }
        }

        public bool DefaultSimplex
        {
            get { return m_Flags.HasFlag(DbaseUtils.TemplateFlags.DefaultSimplex); }
            set { m_Flags = value ? m_Flags.SetFlag(DbaseUtils.TemplateFlags.DefaultSimplex) 
                                  : m_Flags.ClearFlag(DbaseUtils.TemplateFlags.DefaultSimplex); }
        }

        public int Flags
        {
            get { return m_Flags; }
        }
        public List<FenveviaAttachmentInfo> Attachments { get; set; }


//------------------------------------------------------------------------------------------------------

        public FenveviaTemplateInfo DeepCopy()
        {
            // MemberwiseClone copies every field, m_bDetailsLoaded and m_Flags included;
            // Attachments then gets its own list so adding or removing in the copy leaves the
            // original list alone, but the elements are added as they are, not cloned.
            FenveviaTemplateInfo aNewTmpl = (FenveviaTemplateInfo)this.MemberwiseClone();
            aNewTmpl.Attachments = new List<FenveviaAttachmentInfo>();
            aNewTmpl.Attachments.AddRange (this.Attachments);
            return aNewTmpl;
        }

        public override string ToString()
        {
            // Returns Title, which stays null if no constructor or load has set it.
            return Title;
        }

        /// <summary>
        /// True when the name matches BLANK or DEFAULT under whatever comparison the Is extension
        /// makes.
        /// </summary>
        public static bool IsBuiltInTemplate (string _sName)
        {
            return _sName.Is (BLANK) || _sName.Is (DEFAULT);
        }

        /// <summary>
        /// Linear scan returning the first template whose Title equals _sTitle by string ==, or
        /// null when none matches.
        /// </summary>
        public static FenveviaTemplateInfo Find(FenveviaTemplateInfo[] _aTmpls, string _sTitle)
        {
            foreach (FenveviaTemplateInfo MTI in _aTmpls)
            {
                if (MTI.Title == _sTitle)
                    return MTI;
            }
            return null;
        }

        /// <summary>
        /// Same scan keyed on ID; returns the first match or null.
        /// </summary>
        public static FenveviaTemplateInfo Find(List<FenveviaTemplateInfo> _lstTmpls, int _ID)
        {
            foreach (FenveviaTemplateInfo MTI in _lstTmpls)
            {
                if (MTI.ID == _ID)
                    return MTI;
            }
            return null;
        }

//------------------------------------------------------------------------------------------------------

        public void LoadFromReader(SqlDataReader _sqlReader)
        {
            try
            {
                // Columns are read by name through the Safe* helpers, so column order in the
                // result set does not matter.
                Title = _sqlReader.SafeString("Title");
                Active = _sqlReader.SafeBool("Active");
                Body = _sqlReader.SafeString("Body");
                ReadOnly = _sqlReader.SafeBool("ReadOnly");
                SelectedOutputID = _sqlReader.SafeInt("SelectedOutputID");
                OrganisationID = _sqlReader.SafeInt("OrganisationID");
                BackgroundID = _sqlReader.SafeInt("BackgroundID");
                BackgroundName = _sqlReader.SafeString("BackgroundName");
                // so called because they may not exist because of cached proc
                if (_sqlReader.HasColumn("TemplateCategoryID"))
                {
                    // Guarded by HasColumn; when the column is absent CategoryID keeps its current
                    // value, 1 from the constructor.
                    CategoryID = _sqlReader.SafeInt("TemplateCategoryID");
                }
                // Replaces the whole bit field with the stored value, which is why the LargeLetter
                // bit has to be ORed in afterwards and not before.
                m_Flags = _sqlReader.SafeInt("TemplateFlags");
                if (_sqlReader.HasColumn("EnvelopeID"))
                {
                    EnvelopeID = _sqlReader.SafeInt("EnvelopeID");
                }
                EnvelopeName = _sqlReader.SafeString("EnvelopeName");
                int iEnvelopeFlags = _sqlReader.SafeInt("EnvelopeFlags");
                // Copies one envelope bit into the template bits: if EnvelopeFlags has
                // LargeLetter, m_Flags gains TemplateFlags.LargeLetter; otherwise it is unchanged.
                m_Flags |= (iEnvelopeFlags.HasFlag(DbaseUtils.EnvelopeFlags.LargeLetter) ? (int)DbaseUtils.TemplateFlags.LargeLetter : 0);
                MaxSheets = _sqlReader.SafeInt("MaxSheets");
            }
            catch (Exception ex)
            {
                // Logs and rethrows with the original stack, so a half-filled object reaches the
                // caller only together with the exception.
                FenveviaTracer.Error(ex);
                throw;
            }
        }

        public void LoadFromDbase(FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace("()");
            // Once details are loaded, this overload does nothing, so repeated calls cost no
            // query.
            if (m_bDetailsLoaded == false)
            {
                // if we have a title but no id (i.e. just called from a job), try finding id
                if (ID == 0 && Title.NotEmpty())
                {
                    // The looked-up value becomes ID; if it is 0, the ID != 0 test below skips the
                    // query and m_bDetailsLoaded stays false.
                    ID = _dBase.GetTemplateIDFromTitle(Title, OrganisationID);
                }

                if (ID != 0)
                {
                    // retry if deadlocked
                    bool bOk = false;
                    int retries = 0;
                    SqlCommand cmd = null;

                    // Each attempt builds a fresh command; the loop ends on success or when
                    // retries, changed only through WaitAndRetry's ref parameter, reaches
                    // MAX_SQL_RETRIES.
                    while (!bOk && retries < FenveviaDatabase.MAX_SQL_RETRIES)
                    {
                        cmd = new SqlCommand("dbo.GetTemplateDetails", _dBase.Connection);
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.AddParameter("@TemplateID", System.Data.SqlDbType.BigInt, ID);
                        SqlDataReader sqlReader = null;

                        try
                        {
                            // Execute command
                            FenveviaTracer.Trace(cmd);
                            sqlReader = cmd.ExecuteReader();

                            // Results
                            if (sqlReader.Read() == true)
                            {
                                LoadFromReader(sqlReader);
                            }
                            
                            m_bDetailsLoaded = true;
                            bOk = true;
                        }
                        catch (SqlException ex)
                        {
                            // Closing and nulling here releases the connection's reader before
                            // WaitAndRetry and keeps finally from closing it twice.
                            if (sqlReader != null) { sqlReader.Close(); sqlReader = null; }
                            FenveviaDatabase.WaitAndRetry(ex, ref retries, cmd.CommandText);
                        }
                        finally
                        {
                            if (sqlReader != null) { sqlReader.Close(); }
                        }
                    }
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        public void LoadFromDbase(bool _bLoadAttachments = false)
        {
            FenveviaTracer.Trace("(_bLoadAttachments={0})", _bLoadAttachments);
            // Attachments force a load even when details are already loaded; the inner
            // LoadFromDbase still skips the details query in that case.
            if (m_bDetailsLoaded == false || _bLoadAttachments)
            {
                FenveviaDatabase dBase = null;
                try
                {
                    // Opens a connection for this call only; finally closes it even if Open or a
                    // load throws, when dBase may still be null.
                    dBase = FenveviaDatabase.Open ();
                    LoadFromDbase(dBase);

                    if (_bLoadAttachments == true)
                    {
                        LoadAttachmentsFromDbase(dBase);
                    }
                }
                finally
                {
                    FenveviaDatabase.Close (dBase);
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Replaces Attachments with the template's stored inserts, using the same retry loop as
        /// the details load; _bXmlOnly is passed through to each attachment's reader.
        /// </summary>
        public void LoadAttachmentsFromDbase(FenveviaDatabase _dBase, bool _bXmlOnly = false)
        {
            FenveviaTracer.Trace("(_bXmlOnly={0})", _bXmlOnly);
            // retry if deadlocked
            bool bOk = false;
            int retries = 0;
            SqlCommand cmd = null;

            while (!bOk && retries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                cmd = new SqlCommand("dbo.GetTemplateInserts", _dBase.Connection);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddParameter("@TemplateID", System.Data.SqlDbType.BigInt, ID);
                SqlDataReader sqlReader = null;

                try
                {
                    // Cleared inside each attempt so a retry after a failed read does not leave
                    // duplicates from the earlier attempt.
                    Attachments.Clear();
                    // Execute command
                    FenveviaTracer.Trace(cmd);
                    sqlReader = cmd.ExecuteReader();

                    // Results
                    while (sqlReader.Read())
                    {
                        // Each attachment starts with an empty title and this template's
                        // organisation, then fills itself from the current row.
                        FenveviaAttachmentInfo AI = new FenveviaAttachmentInfo("", OrganisationID);
                        AI.LoadAttachmentFromReader(sqlReader, _bXmlOnly, true, false);
                        Attachments.Add (AI);
                    }
                    // Setting this here means a later LoadFromDbase(FenveviaDatabase) skips the
                    // details query even if only attachments were read.
                    m_bDetailsLoaded = true;
                    bOk = true;
                }
                catch (SqlException ex)
                {
                    if (sqlReader != null) { sqlReader.Close(); sqlReader = null; }
                    FenveviaDatabase.WaitAndRetry(ex, ref retries, cmd.CommandText);
                }
                finally
                {
                    if (sqlReader != null) { sqlReader.Close(); }
                }
            }
            FenveviaTracer.Trace("() - return {0} attachments loaded", Attachments.Count);
        }

        /// <summary>
        /// Sends every stored field, m_Flags included, to AddOrUpdateTemplateDetails and takes the
        /// procedure's return value as the template ID, so a new template saved with ID 0 comes
        /// back with its assigned ID.
        /// </summary>
        public int SaveToDbase(FenveviaDatabase _dBase, bool _bBuiltIn=false)
        {
            FenveviaTracer.Trace("(_bBuiltIn={0})", _bBuiltIn);
            // retry if deadlocked
            bool bOk = false;
            int retries = 0;
            SqlCommand cmd = null;

            while (!bOk && retries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    cmd = new SqlCommand("dbo.AddOrUpdateTemplateDetails", _dBase.Connection);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.AddParameter("@TemplateID", System.Data.SqlDbType.Int, ID);
                    cmd.Parameters.AddParameter("@Title", System.Data.SqlDbType.VarChar, Title);
                    cmd.Parameters.AddParameter("@Body", System.Data.SqlDbType.NVarChar, Body);
                    cmd.Parameters.AddParameter("@OrganisationID", System.Data.SqlDbType.BigInt, OrganisationID);
                    cmd.Parameters.AddParameter("@Active", System.Data.SqlDbType.Bit, (Active ? 1 : 0));
                    cmd.Parameters.AddParameter("@ReadOnly", System.Data.SqlDbType.Bit, (ReadOnly ? 1 : 0));
                    cmd.Parameters.AddParameter("@SelectedOutputID", System.Data.SqlDbType.Int, SelectedOutputID);
                    cmd.Parameters.AddParameter("@BackgroundID", System.Data.SqlDbType.Int, BackgroundID);
                    cmd.Parameters.AddParameter("@EnvelopeID", System.Data.SqlDbType.Int, EnvelopeID);
                    cmd.Parameters.AddParameter("@TemplateFlags", System.Data.SqlDbType.Int, m_Flags);
                    cmd.Parameters.AddParameter("@TemplateCategoryID", System.Data.SqlDbType.Int, CategoryID);
                    // @BuiltIn is added only when true; otherwise the procedure receives no such
                    // parameter.
                    if (_bBuiltIn)
                    {
                        cmd.Parameters.AddParameter("@BuiltIn", System.Data.SqlDbType.Bit, 1);
                    }
                    cmd.Parameters.Add(new SqlParameter("@returnValue", System.Data.SqlDbType.Int));
                    cmd.Parameters["@returnValue"].Direction = System.Data.ParameterDirection.ReturnValue;

                    // Run command
                    FenveviaTracer.Trace(cmd);
                    cmd.ExecuteNonQuery();

                    // Retrieve the template id
                    ID = int.Parse(cmd.Parameters["@returnValue"].Value.ToString());
                    bOk = true;
                }
                catch (SqlException ex)
                {
                    FenveviaDatabase.WaitAndRetry(ex, ref retries, cmd.CommandText);
                }
            }
            FenveviaTracer.Trace("() - returns " + ID);
            return ID;
        }

        /// <summary>
        /// Builds a single element named by XML_TEMPLATE (format index 10) with single-quoted
        /// attributes; text values pass through EncodeHTML and Body is not included. A box of
        /// Rectangle(10, 20, 300, 100) gives addressbox='10,20,300,100', in Left, Top, Width,
        /// Height order.
        /// </summary>
        public string ToXmlString(Rectangle _rcBox)
        {
            return String.Format ("<{10} {0}='{1}' {2}='{3}' {4}='{5}' {6}='{7}' {8}='{9}' {11}='{12}' {13}='{14}' ></{10}>"
                ,XML_ID, this.ID
                ,XML_TITLE, Utils.EncodeHTML(this.Title)
                ,XML_BACKNAME, Utils.EncodeHTML(this.BackgroundName)
                ,XML_MAXSHEETS, this.MaxSheets
                ,XML_ENVNAME, Utils.EncodeHTML(this.EnvelopeName)
                ,XML_TEMPLATE
                ,XML_BOX, String.Format("{0},{1},{2},{3}", _rcBox.Left, _rcBox.Top, _rcBox.Width, _rcBox.Height)
                ,XML_FLAGS, this.m_Flags);
        }

        /// <summary>
        /// Creates and saves an active built-in template with the given name, category and
        /// envelope, adding the Scheduled bit when the organisation assigns templates on a
        /// schedule; returns the ID from SaveToDbase.
        /// </summary>
        public static int CreateDefaultTemplate (int _OrgID, string _sName, FenveviaEnvelopeInfo _EVI,
                                                FenveviaOrganisationInfo _OI, int _nTemplateCategoryID, FenveviaDatabase _dBase)
        {
            FenveviaTemplateInfo tempTmpl = new FenveviaTemplateInfo (0, _OrgID);
            tempTmpl.Title = _sName;
            tempTmpl.Active = true;
            tempTmpl.CategoryID = _nTemplateCategoryID;
            // Only this one bit is added to the constructor's zero flags, so no paper or allow
            // bits are set.
            tempTmpl.m_Flags |= (_OI.TemplateScheduledAssign ? (int) DbaseUtils.TemplateFlags.Scheduled : 0);
            tempTmpl.EnvelopeID = _EVI.ID;
            return tempTmpl.SaveToDbase(_dBase, true);
        }

        /// <summary>
        /// Creates an active template category for the organisation and returns its ID; unlike the
        /// other database calls here it makes a single attempt with no retry loop.
        /// </summary>
        public static int CreateDefaultTemplateCategory(int _OrgID, FenveviaDatabase _dBase)
        {
            FenveviaTracer.Trace ("(_OrgID={0})", _OrgID);
            // Returned unchanged if the call or the parse fails, since the catch below logs
            // without rethrowing.
            int iTemplateCategoryID = 1; // default
            SqlCommand cmd = null;
            try
            {
                cmd = new SqlCommand("dbo.AddOrUpdateTemplateCategory", _dBase.Connection);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddParameter("@OrganisationID", System.Data.SqlDbType.Int, _OrgID);
                cmd.Parameters.AddParameter("@Active", System.Data.SqlDbType.Bit, true);
                cmd.Parameters.Add(new SqlParameter("@returnValue", System.Data.SqlDbType.Int));
                cmd.Parameters["@returnValue"].Direction = System.Data.ParameterDirection.ReturnValue;

                // Run command
                FenveviaTracer.Trace (cmd);
                cmd.ExecuteNonQuery();

                // Retrieve the category id
                iTemplateCategoryID = int.Parse(cmd.Parameters["@returnValue"].Value.ToString());
            }
            catch (Exception ex)
            {
                // Any exception, not only SqlException, is logged and swallowed, so the caller
                // receives 1 rather than an error.
                FenveviaTracer.Error(ex);
            }

            FenveviaTracer.Trace("() - returns " + iTemplateCategoryID);
            return iTemplateCategoryID;
        }
    } // class
}
