/*
 * Holds the layout of one envelope type for an organisation: a sheet limit, a flag bit field, a
 * box rectangle, X/Y pairs named Addr, UID, SSC, CBC and MM, and the address font. Values come
 * from defaults in the basic constructor, from explicit constructor arguments, from a
 * comma-separated string, or from the GetEnvelopeDetails procedure in LoadFromDbase, and
 * SaveToDbase writes them back. GetDefaultEnvelope picks one envelope from the set the database
 * returns for an organisation and user status, and DeepCopy returns a separate instance with the
 * same values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;

#pragma warning disable 1591          // no xml doc warnings

namespace Raldator.LibUtils {
    public class FenveviaEnvelopeInfo {
        /// <summary>
        /// Default ID for envelopes built from a value string; it is kept only when the string
        /// supplies no first entry.
        /// </summary>
        public const int AUTOSELECT_ID = 1;

        /// <summary>
        /// Bit field of DbaseUtils.EnvelopeFlags values, read through the boolean properties and
        /// saved as one integer.
        /// </summary>
        protected int   m_Flags;

        // -------------------------------------------------------------------------

        public  int     ID                      { get; protected set; }
        public  string  Name                    { get; set; }
        public  bool    Active                  { get; protected set; }
        public  int     MaxSheets               { get; set; }
        public  int     OrganisationID          { get; protected set; }

        /// <summary>
        /// The first two constructors leave this as an all-zero rectangle until it is assigned or
        /// loaded.
        /// </summary>
        public  Rectangle Box                   { get; set; }
        public  int     Addr_X                  { get; protected set; }
        public  int     Addr_Y                  { get; protected set; }
        public  int     UID_X                   { get; protected set; }
        public  int     UID_Y                   { get; protected set; }
        public  int     SSC_X                   { get; protected set; }
        public  int     SSC_Y                   { get; protected set; }
        public  int     CBC_X                   { get; protected set; }
        public  int     CBC_Y                   { get; protected set; }
        public  int     MM_X                    { get; protected set; }
        public  int     MM_Y                    { get; protected set; }
        public  string  FontName                { get; protected set; }
        public  int     FontSize                { get; protected set; }

        /// <summary>
        /// Each property tests one DbaseUtils.EnvelopeFlags bit in m_Flags; GetDefaultEnvelope
        /// selects by DefaultForOrganisation.
        /// </summary>
        public  bool    LargeLetter             { get { return m_Flags.HasFlag(DbaseUtils.EnvelopeFlags.LargeLetter);  } }
        public  bool    Rotate                  { get { return m_Flags.HasFlag(DbaseUtils.EnvelopeFlags.Rotate);  } }
        public  bool    StraightUid             { get { return m_Flags.HasFlag(DbaseUtils.EnvelopeFlags.StraightUid);  } }
        public  bool    DefaultForOrganisation  { get { return m_Flags.HasFlag(DbaseUtils.EnvelopeFlags.DefaultForOrganisation);  } }
        public  bool    AutoSelect              { get { return m_Flags.HasFlag(DbaseUtils.EnvelopeFlags.AutoSelect);  } }

        // -------------------------------------------------------------------------

        public const int    MAX_SHEETS_EVER = 149;

        /// <summary>
        /// Fills defaults for every position and for the font. Box stays all zero, Active stays
        /// false and no flag is set, so the other constructors or LoadFromDbase supply the rest.
        /// </summary>
        public FenveviaEnvelopeInfo(int _EnvID, int _OrgID) {
            ID = _EnvID;
            OrganisationID = _OrgID;

            // defaults
            Name = "";
            MaxSheets = 8;

            Addr_X = 6;
            Addr_Y = 6;
            UID_X = 60;
            UID_Y = 20;
            SSC_X = 60;
            SSC_Y = 6;
            CBC_X = 20;
            CBC_Y = 30;
            MM_X = 0;
            MM_Y = 0;
            FontName = "Arial";
            FontSize = 10;
        }

        /// <summary>
        /// Sets the descriptive fields and flags only; positions and font keep the defaults from
        /// the chained constructor.
        /// </summary>
        public FenveviaEnvelopeInfo(int _EnvID, int _OrgID, string _sName, int _MaxSheets, bool _bActive, int _Flags) : this(_EnvID, _OrgID) {
            Name = _sName;
            MaxSheets = _MaxSheets;
            Active = _bActive;
            m_Flags = _Flags;
        }

        /// <summary>
        /// Every value is given explicitly; the font arguments default to Arial at size 10, the
        /// same fallbacks used when loading.
        /// </summary>
        public FenveviaEnvelopeInfo(int    _EnvID,                       string    _sEnvName,
                               int    _OrganisationID,              bool      _bActive, int  _maxSheets, int  _flags,
                               Rectangle  _rcBox,
                               int    _addrX,  int   _addrY,        
                               int    _uX,     int   _uY,           
                               int    _sX,     int   _sY,          
                               int    _cX,     int   _cY,          
                               int    _mX,     int   _mY, 
                               string _sFname = "Arial", int  _Fsize  = 10) : this(_EnvID, _OrganisationID) {
            ID = _EnvID;
            Name = _sEnvName;
            OrganisationID = _OrganisationID;
            Active = _bActive;

            MaxSheets = _maxSheets;
            m_Flags = _flags;
            Box = new Rectangle(_rcBox.X, _rcBox.Y, _rcBox.Width, _rcBox.Height);

            Addr_X = _addrX;
            Addr_Y = _addrY;
            UID_X = _uX;
            UID_Y = _uY;
            SSC_X = _sX;
            SSC_Y = _sY;
            CBC_X = _cX;
            CBC_Y = _cY;
            MM_X = _mX;
            MM_Y = _mY;
            FontName = _sFname;
            FontSize = _Fsize;
        }

        /// <summary>
        /// Parses up to 15 comma-separated integers in a fixed order: ID, box X, Y, width and
        /// height, then the Addr, UID, SSC, CBC and MM X/Y pairs. Missing trailing entries keep the
        /// array defaults and entries past the fifteenth are ignored. Example: "5,1,2" gives ID 5
        /// and Box (1, 2, 80, 40), with every other default kept. Name, MaxSheets and the font come
        /// from the chained constructor.
        /// </summary>
        public FenveviaEnvelopeInfo(string _sValues, int _OrganisationID) : this(AUTOSELECT_ID, _OrganisationID) {
            int[]   a = new int[] { 
                AUTOSELECT_ID, 
                10,  40,  80,  40, 
                6,   6, 
                60,  20, 
                60,   6, 
                20,  30, 
                0,   0
            };
            string[]    s = _sValues.Split(new char[] { ',' });

            for (int i = 0; i < Math.Min(a.Length, s.Length); i++) {
                int t = 0;
                // TryParse sets t to 0 when parsing fails, so a blank entry, as in "5,,2", zeroes
                // that value instead of keeping its default.
                int.TryParse(s[i], out t);
                a[i] = t;
            }

            ID = a[0];
            Box = new Rectangle(a[1], a[2], a[3], a[4]);

            Addr_X = a[5];
            Addr_Y = a[6];

            UID_X = a[7]; UID_Y = a[8];
            SSC_X = a[9]; SSC_Y = a[10];
            CBC_X = a[11]; CBC_Y = a[12];
            MM_X = a[13]; MM_Y = a[14];
        }

        /// <summary>
        /// MemberwiseClone copies every field, including m_Flags; Box is then rebuilt from its own
        /// values.
        /// </summary>
        public FenveviaEnvelopeInfo DeepCopy() {
            FenveviaEnvelopeInfo r = (FenveviaEnvelopeInfo)this.MemberwiseClone();
            r.Box = new Rectangle(Box.X, Box.Y, Box.Width, Box.Height);

            return r;
        }

        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// Reads the envelope row for ID; when no row comes back, every field stays as it was. Only
        /// SqlException is retried, with the same bounded loop and reader cleanup as the background
        /// load.
        /// </summary>
        public void LoadFromDbase(FenveviaDatabase _dBase) {
            FenveviaTracer.Trace("()");
            bool                bDone = false;
            int                 iRetryCount = 0;
            SqlCommand          sqlCmd = null;

            while (bDone == false  &&  iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES) {

                sqlCmd = new SqlCommand("dbo.GetEnvelopeDetails", _dBase.Connection);
                sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                sqlCmd.Parameters.AddParameter("@EnvID", System.Data.SqlDbType.Int, ID);

                SqlDataReader   sqlReader = null;
                try {
                    FenveviaTracer.Trace(sqlCmd);
                    sqlReader = sqlCmd.ExecuteReader();

                    if (sqlReader.Read()) {
                        Name = sqlReader.SafeString("EnvelopeName");
                        OrganisationID = sqlReader.SafeInt("OrganisationID");

                        MaxSheets = sqlReader.SafeInt("MaxSheets");
                        Active = sqlReader.SafeBool("Active");
                        m_Flags = sqlReader.SafeInt("EnvelopeFlags");
                        Box = new Rectangle(sqlReader.SafeInt("Box_X"),     sqlReader.SafeInt("Box_Y"),
                                            sqlReader.SafeInt("Box_W"),     sqlReader.SafeInt("Box_H"));

                        Addr_X = sqlReader.SafeInt("Addr_X");           Addr_Y = sqlReader.SafeInt("Addr_Y");
                        UID_X = sqlReader.SafeInt("UID_X");             UID_Y = sqlReader.SafeInt("UID_Y");
                        SSC_X = sqlReader.SafeInt("SSC_X");             SSC_Y = sqlReader.SafeInt("SSC_Y");
                        CBC_X = sqlReader.SafeInt("CBC_X");             CBC_Y = sqlReader.SafeInt("CBC_Y");
                        MM_X = sqlReader.SafeInt("MM_X");               MM_Y = sqlReader.SafeInt("MM_Y");

                        FontName = sqlReader.SafeString("AddressFontName");
                        // An empty stored font name, or a size below 1, falls back to Arial at
                        // size 10, the constructor defaults.
                        if (FontName.IsEmpty())
                            FontName = "Arial";

                        FontSize = sqlReader.SafeInt("AddressFontSize");
                        if (FontSize < 1)
                            FontSize = 10;
                    }

                    bDone = true;
                }
                catch (SqlException e) {
                    // Closing the reader before the wait frees the connection for the retry;
                    // setting it to null keeps the finally block from closing it again.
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
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Sends the record fields, the box and all positions to the stored procedure and returns
        /// the procedure's return value. Unlike the background save, this does not update ID on the
        /// object, so callers must use the returned value. Returns 0 if every attempt fails with
        /// SqlException.
        /// </summary>
        public int SaveToDbase(FenveviaDatabase _dBase) {
            FenveviaTracer.Trace("()");
            bool        bDone = false;
            int         iRetryCount = 0;
            int         result = 0; 
            SqlCommand  sqlCmd = null;

            while (bDone == false  &&  iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES) {
                try {
                    sqlCmd = new SqlCommand("dbo.AddOrUpdateEnvelope", _dBase.Connection);
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    sqlCmd.Parameters.AddParameter("@OrganisationID", System.Data.SqlDbType.Int,     OrganisationID);
                    sqlCmd.Parameters.AddParameter("@EnvID",          System.Data.SqlDbType.Int,     ID);
                    sqlCmd.Parameters.AddParameter("@Name",           System.Data.SqlDbType.VarChar, Name);
                    sqlCmd.Parameters.AddParameter("@MaxSheets",      System.Data.SqlDbType.Int,     MaxSheets);
                    sqlCmd.Parameters.AddParameter("@Active",         System.Data.SqlDbType.Bit,     Active ? 1 : 0);
                    sqlCmd.Parameters.AddParameter("@Flags",          System.Data.SqlDbType.Int,     m_Flags);
                    sqlCmd.Parameters.AddParameter("@BoxX",           System.Data.SqlDbType.Int,     Box.X);
                    sqlCmd.Parameters.AddParameter("@BoxY",           System.Data.SqlDbType.Int,     Box.Y);
                    sqlCmd.Parameters.AddParameter("@BoxW",           System.Data.SqlDbType.Int,     Box.Width);
                    sqlCmd.Parameters.AddParameter("@BoxH",           System.Data.SqlDbType.Int,     Box.Height);
                    sqlCmd.Parameters.AddParameter("@AddrX",          System.Data.SqlDbType.Int,     Addr_X);
                    sqlCmd.Parameters.AddParameter("@AddrY",          System.Data.SqlDbType.Int,     Addr_Y);
                    sqlCmd.Parameters.AddParameter("@UidX",           System.Data.SqlDbType.Int,     UID_X);
                    sqlCmd.Parameters.AddParameter("@UidY",           System.Data.SqlDbType.Int,     UID_Y);
                    sqlCmd.Parameters.AddParameter("@SscX",           System.Data.SqlDbType.Int,     SSC_X);
                    sqlCmd.Parameters.AddParameter("@SscY",           System.Data.SqlDbType.Int,     SSC_Y);
                    sqlCmd.Parameters.AddParameter("@CbcX",           System.Data.SqlDbType.Int,     CBC_X);
                    sqlCmd.Parameters.AddParameter("@CbcY",           System.Data.SqlDbType.Int,     CBC_Y);
                    sqlCmd.Parameters.AddParameter("@MmX",            System.Data.SqlDbType.Int,     MM_X);
                    sqlCmd.Parameters.AddParameter("@MmY",            System.Data.SqlDbType.Int,     MM_Y);

                    sqlCmd.Parameters.Add(new SqlParameter("@returnValue", System.Data.SqlDbType.Int));
                    sqlCmd.Parameters["@returnValue"].Direction = System.Data.ParameterDirection.ReturnValue;

                    FenveviaTracer.Trace(sqlCmd);
                    sqlCmd.ExecuteNonQuery();
                    result = Int32.Parse(sqlCmd.Parameters["@returnValue"].Value.ToString());

                    bDone = true;
                }
                catch (SqlException e) {
                    FenveviaDatabase.WaitAndRetry(e, ref iRetryCount, sqlCmd.CommandText);
                }
            }

            FenveviaTracer.Trace("() - returns {0}", result);
            return result;
        }

        /// <summary>
        /// Returns the first envelope with the given ID, or null.
        /// </summary>
        public static FenveviaEnvelopeInfo Find(List<FenveviaEnvelopeInfo> _lstEnvs, int _ID) {
            foreach (FenveviaEnvelopeInfo e in _lstEnvs) {
                if (e.ID == _ID)
                    return e;
            }
            return null;
        }

        /// <summary>
        /// Chooses, in order: the first envelope of _OrgID marked DefaultForOrganisation, then the
        /// first one of organisation 1 marked so, then the first envelope returned at all, and null
        /// for an empty result. Example: for organisation 5 with no default of its own but a
        /// default in organisation 1, that default is returned.
        /// </summary>
        public static FenveviaEnvelopeInfo GetDefaultEnvelope(int _OrgID, DbaseUtils.UserStatus _UserStatusID, FenveviaDatabase _dBase) {
            FenveviaTracer.Trace("(_OrgID={0}, _UserStatusID={1})", _OrgID, _UserStatusID.ToString());

            FenveviaEnvelopeInfo     env = null;
            FenveviaEnvelopeInfo[]   aEnvs = _dBase.GetEnvelopesAll(_OrgID, _UserStatusID);
            foreach (var e in aEnvs) {
                if (e.OrganisationID == _OrgID  &&  e.DefaultForOrganisation) {
                    env = e;
                    break;
                }
            }

            // try system defaults if no org defaults
            if (env == null) {
                // Organisation 1's envelopes are considered only when _OrgID has no default of its
                // own.
                foreach (var e in aEnvs) {
                    if (e.OrganisationID == 1  &&  e.DefaultForOrganisation) {
                        env = e;
                        break;
                    }
                }
            }

            // try any default
            if (env == null  &&  aEnvs.Length > 0)
                env = aEnvs[0];

            FenveviaTracer.Trace("() - returns '{0}'", 
                            env != null ? env.Name : "(null)");
            return env;
        }
    }
}
