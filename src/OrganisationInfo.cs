/*
 * Holds an organisation's details, flag bits and pricing, loads and saves them through SQL Server
 * stored procedures, and prices a mailing in one of two ways. GetMailingPrice loads an external
 * assembly whose path comes from configuration and calls its getPrices or getPricesMultiple method
 * by reflection. The reply goes through ConvertCityPostPriceJsonToPrices and then
 * FormatCityPostCostString to become a currency string. CalculateMailingCost instead works out a
 * cost locally from a pricing dictionary such as the one LoadPricesFromReader fills. All seven
 * bool properties read bits of m_Flags, which the extended constructor builds from bools and
 * LoadFromDbase replaces with the stored value; both database methods need a connection the caller
 * has already opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Globalization;
using System.Reflection;




namespace Raldator.LibUtils
{
    // Data Layer: DBase representation of organisation information
    public class FenveviaOrganisationInfo
    {
        //================================================================================
        // Constants
        //================================================================================
        #region Constants
        public const string XML_VATRATE     = "VATRate";
        /// <summary>
        /// These names are the keys of the Pricing dictionary. Except for the VAT rate, which comes
        /// from configuration, each is also the name of the reader column that LoadPricesFromReader
        /// parses.
        /// </summary>
        public const string XML_COLOURPRICE = "ColourPrice";
        public const string XML_MONOPRICE   = "MonoPrice";
        public const string XML_SHEETPRICE  = "SheetPrice";
        public const string XML_FIRSTPREMIUM = "FirstClassPremium";
        public const string XML_LARGEPREMIUM = "LargeLetterPremium";
        public const string XML_ENVPREMIUM  = "EnvelopePremium";
        public const string XML_BASEPRICE   = "BasePrice";
        #endregion Constants



        //================================================================================
        // Internals
        //================================================================================

        #region Internals
        // Notes : Flags property is public readonly, the protected version can be set
        protected int m_Flags;
        #endregion Internals



        //================================================================================
        // Pricing
        //================================================================================

        #region Statics
        //================================================================================
        public string GetMailingPrice(int postingFlags, string[] asAddress, int[] aPages, int paperSize, string _csvFilePath = null)
        {
            // This runs before the try block, so a null asAddress or aPages throws to the caller
            // instead of producing "Unavailable".
            FenveviaTracer.Trace("(postingFlags={0}, asAddress length={1}, aPages length={2}, paperSize={3}, _csvFilePath={4})", postingFlags, asAddress.Length, aPages.Length, paperSize, _csvFilePath);
            // This resource text is returned unchanged when no assembly path is configured or the
            // loaded object is null.
            string sCost = Raldator.LibUtils.Properties.Resources.Organisation_Unknown;

            try
            {
                FenveviaConfigSettings theseAppSettings = new FenveviaConfigSettings();
                // An empty path skips all pricing, so the method returns the unknown text above.
                string sDLLPath = theseAppSettings["CityPostDLLPath"];
                // Not really sure WHY this would be blank but just for insurance 
                string code = "";
                string textblock = "";
                System.Type type = null;
                MethodInfo getpricesMethodInfo = null;
                string[] sPrices;
                if (sDLLPath.NotEmpty())
                {
                    // If so call it
                    object o = null;
                    // LoadDLL returns the wrapper instance and fills type through the ref
                    // argument; GetMethod below looks the pricing method up on that type.
                    o = LoadExternalDLL.LoadDLL(sDLLPath, "CityPostAPI.CityPostAPIWrapper", "ReturnCityPostAPIWrapper", ref type);
                    FenveviaPaperInfo thisPaperInfo = new FenveviaPaperInfo(paperSize);
                    // The product code is first-page count, type letter, then 1. For example,
                    // aPages[0]=3 with the Colour flag gives "3_C_1", and a card paper size gives
                    // "3_PC_1" whatever the colour flag. Only the first page count is used, even
                    // when several addresses are priced.
                    code = string.Format(@"{0}_{1}_{2}", aPages[0], thisPaperInfo.IsCard ? "PC" : postingFlags.HasFlag(DbaseUtils.PostingFlags.Colour) ? "C" : "B", 1);
                    FenveviaTracer.Trace("Product code calculated as: " + code);
                    // This is the single-address route: no "[CSV File]" marker and fewer than two
                    // addresses. An empty address array also lands here, and asAddress[0] then
                    // throws, which ends in "Unavailable".
                    if ((_csvFilePath.IsEmpty() || !_csvFilePath.Begins(@"[CSV File]")) && asAddress.Length < 2)
                    {
                        getpricesMethodInfo = type.GetMethod("getPrices");
                        if (o != null)
                        {
                            FenveviaTracer.Trace("Preparing to make a call to CityPost getPrices function");


                            // Newlines become commas before UTF-8 encoding and Base64. For
                            // example, "1 High St\nTown" is sent as the Base64 of "1 High
                            // St,Town".
                            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(asAddress[0].Replace('\n', ','));
                            string encodedTextBlock = System.Convert.ToBase64String(plainTextBytes);
                            
                            // Invoke returns an object whose ToString text is parsed, so any reply
                            // that lacks the expected key layout leaves stray text for
                            // FormatCityPostCostString to reject.
                            sPrices = ConvertCityPostPriceJsonToPrices(getpricesMethodInfo.Invoke(o, new object[] { code, encodedTextBlock }).ToString());
                            sCost = FormatCityPostCostString(sPrices);
                        }
                    }
                    else
                    {
                        // This branch handles two or more addresses, or any CSV path starting with
                        // the marker. Each address is written followed by CRLF.
                        StringBuilder sbAllAddresses = new StringBuilder();
                        // When a CSV path is supplied it takes precedence: no addresses are
                        // appended, and the file is sent with any "[CSV File]" prefix removed or
                        // as the path stands.
                        if (_csvFilePath.IsEmpty())
                        {
                            foreach(string sAddy in asAddress)
                            {
                                sbAllAddresses.Append(sAddy + "\r\n");
                            }
                        }
                        else
                        {
                            // strip the marker to leave the path of the csv file
                            _csvFilePath = _csvFilePath.Begins(@"[CSV File]") ? _csvFilePath.Substring(@"[CSV File]".Length) : _csvFilePath;
                        }
                        getpricesMethodInfo = type.GetMethod("getPricesMultiple");
                        // An empty builder here can only mean a CSV path was given, because the
                        // empty-path case always has at least two addresses.
                        if (sbAllAddresses.Length > 0)
                        {
                            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(sbAllAddresses.ToString());
                            textblock = System.Convert.ToBase64String(plainTextBytes);
                        }
                        else
                        {
                            // The whole CSV file content is sent Base64-encoded in place of the
                            // joined address text.
                            textblock = Utils.GetFileAsBase64String(_csvFilePath);
                        }
                        if (o != null)
                        {
                            FenveviaTracer.Trace("Preparing to make a call to CityPost getPrices function");
                            // This is the same call shape as the single-address case, with the
                            // same product code but the getPricesMultiple method.
                            sPrices = ConvertCityPostPriceJsonToPrices(getpricesMethodInfo.Invoke(o, new object[] { code, textblock }).ToString());
                            sCost = FormatCityPostCostString(sPrices);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure along the way is logged and turned into the literal "Unavailable",
                // not a resource string. This covers the assembly load, a missing method, the
                // remote call, or parsing.
                FenveviaTracer.Error(ex);
                sCost = "Unavailable";
            }

            FenveviaTracer.Trace("() - returns '{0}' ", sCost);
            return sCost;

        } // FenveviaOrganisationInfo.GetMailingPrice()

        /// <summary>
        /// Only the first element is used. It is parsed with the invariant culture, so "12.50"
        /// means twelve and a half, and it is then formatted with the current culture's currency
        /// pattern. At least two parts are required, so a reply with one value also gives the
        /// unavailable text.
        /// </summary>
        static private string FormatCityPostCostString(string[] _sPrices)
        {
            string sCost = "";
            try
            {
                if (_sPrices.Length >= 2 && !_sPrices[0].IsEmpty())
                {
                    FenveviaTracer.Trace(_sPrices[0]);
                    // A value carrying leftover key text, such as "NoVAT:12.50", fails here and
                    // falls into the catch below.
                    decimal price = decimal.Parse(_sPrices[0], CultureInfo.InvariantCulture);
                    sCost = string.Format("{0:c}", price);
                }
                else
                {
                    sCost = Raldator.LibUtils.Properties.Resources.Custom_XX_Unavailable;
                }
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
                sCost = Raldator.LibUtils.Properties.Resources.Custom_XX_Unavailable;
            }
            return sCost;
        }

        /// <summary>
        /// This strips quotes and the fixed wrappers, then splits on commas. For example,
        /// [{"NoVAT":"12.50","WVAT":"15.00"}] loses its quotes, then "[{NoVAT:", "WVAT:" and "}]",
        /// leaving "12.50,15.00", which splits into ["12.50","15.00"]. The removals match exact
        /// text, so the keys must appear in this order and spelling.
        /// </summary>
        static public string[] ConvertCityPostPriceJsonToPrices(string _sJson)
        {
            FenveviaTracer.Trace(_sJson);
            // If an exception occurs, this two-element array of nulls is what the caller receives.
            string[] sPrices = new string[2];
            try
            {
                // convert the json to an array of prices
                _sJson = _sJson.Replace("\"", "");
                _sJson = _sJson.Replace("[{NoVAT:", "");
                _sJson = _sJson.Replace("WVAT:", "");
                _sJson = _sJson.Replace("}]", "");
                sPrices = _sJson.Split(',');
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
            // This logs the stripped text, not the split array.
            FenveviaTracer.Trace("Returned = " + _sJson);
            return sPrices;
        }
        #endregion Statics



        //================================================================================
        // Constructors
        
        #region Constructors
        // default constructor: initialise everything to blank, or default values
        public FenveviaOrganisationInfo(int _OrgID)
        {
            ID = _OrgID;
            m_Flags = 0;
            // Pricing starts empty so it is never null. LoadPricesFromReader iterates it for
            // logging even when the row has no price columns.
            Pricing = new Dictionary<string, decimal>();
        }

        // Basic variant
        public FenveviaOrganisationInfo(int _OrgID, string _sOrgName, bool _bActive, int _ArchivePeriod)
            : this(_OrgID)
        {
            // Fields not set here or by the base constructor keep their type defaults.
            Name = _sOrgName;
            Active = _bActive;
            ArchivePeriod = _ArchivePeriod;
            return;
        }

        // Extended variant: built from supplied values, no dbase read
        public FenveviaOrganisationInfo(int _OrgID, string _sOrgName, bool _bActive, int _ArchivePeriod,
                                   FenveviaAddressInfo _AI, int _Country, string _sAddressFont, int _FontSize, int _Indent,
                                   int _optionsID,
                                   bool _bCheckInvalidAddress, bool _bBlockInvalidAddress, bool _bCheckPostcodeAndTown,
                                   bool _bCheckDPS, bool _CheckForOtherAddresses, bool _bBlockOtherAddresses, bool _bTemplateScheduledAssign)
            : this(_OrgID, _sOrgName, _bActive, _ArchivePeriod)
        {
            Address = _AI;
            Country = _Country;
            AddressFontName = _sAddressFont;
            AddressFontSize = _FontSize;
            LetterIndent = _Indent;
            OptionsID = _optionsID;

            // The flags are rebuilt from zero, with one bit OR-ed in per true argument. For
            // example, passing true only for _bCheckDPS and _bBlockOtherAddresses leaves exactly
            // the CheckDPS and BlockOtherAddresses bits set.
            m_Flags = 0;
            m_Flags |= _bCheckInvalidAddress ? (int)DbaseUtils.OrganisationFlags.CheckInvalidAddress  : 0;
            m_Flags |= _bBlockInvalidAddress ? (int)DbaseUtils.OrganisationFlags.BlockInvalidAddress  : 0;
            m_Flags |= _bCheckPostcodeAndTown ? (int)DbaseUtils.OrganisationFlags.CheckPostcodeAndTown : 0;
            m_Flags |= _bCheckDPS             ? (int)DbaseUtils.OrganisationFlags.CheckDPS : 0;
            m_Flags |= _CheckForOtherAddresses ? (int)DbaseUtils.OrganisationFlags.CheckOtherAddresses : 0;
            m_Flags |= _bBlockOtherAddresses  ? (int)DbaseUtils.OrganisationFlags.BlockOtherAddresses : 0;
            m_Flags |= _bTemplateScheduledAssign ? (int)DbaseUtils.OrganisationFlags.TemplateScheduledAssign : 0;


        }
        #endregion Constructors



        //================================================================================
        // Attributes
        
        #region Attributes
        // Basic attributes
        public int ID { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; }
        public FenveviaAddressInfo Address { get; set; }
        // Values pulled from legacy configuration files
        public int Country { get; protected set; }
        /// <summary>
        /// This value is stored in the ArchivePeriodDays column.
        /// </summary>
        public int ArchivePeriod { get; set; }
        public string AddressFontName { get; protected set; }
        public int AddressFontSize { get; protected set; }
        /// <summary>
        /// Country, the font fields and the contact fields have protected setters, so outside this
        /// class only the constructors and LoadFromDbase change them.
        /// </summary>
        public int LetterIndent {get; set;}
        // OptionsID is a reference to a client options profile
        public int OptionsID { get; set; }
        /// <summary>
        /// Only the time of day is meaningful here. LoadFromDbase adds the parsed deadline to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime LastPostingTime { get; protected set; }
        /// <summary>
        /// This is filled only when the loaded row has a PostingDeadline column; otherwise it stays
        /// 0.
        /// </summary>
        public int ClientOptionFlags { get; protected set; }
        // Pricing
        public Dictionary<string, decimal> Pricing { get; protected set; }
        // Contect Details
        public string AdminUser { get; protected set; }
        /// <summary>
        /// AdminUser and AdminEmail stay null unless the loaded row carries UserName or Email
        /// columns.
        /// </summary>
        public string AdminEmail { get; protected set; }
        #endregion Attributes



        //================================================================================
        // Properties
        
        #region Properties
        //================================================================================
        // Property : Flags
        public int Flags
        {
            // No setter
            get { return m_Flags;}
        } // OrganisationInfo.Flags()


        //================================================================================
        // Property : CheckInvalidAddress
        public bool CheckInvalidAddress
        {
            // Each of these read-only properties tests one OrganisationFlags bit in m_Flags. The
            // bit came from either the extended constructor or the OrganisationFlags column.
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.CheckInvalidAddress); }
        } // OrganisationInfo.CheckInvalidAddress()


        //================================================================================
        // Property : BlockInvalidAddress
        public bool BlockInvalidAddress
        {
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.BlockInvalidAddress); }
        } // OrganisationInfo.BlockInvalidAddress()


        //================================================================================
        // Property : CheckPostcodeAndTown
        public bool CheckPostcodeAndTown
        {
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.CheckPostcodeAndTown); }
        } // OrganisationInfo.CheckPostcodeAndTown()

        public bool CheckDPS
        {
            // This is true when the CheckDPS bit is set, regardless of the other address-check
            // bits.
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.CheckDPS); }
        }


        //================================================================================
        // Property : CheckOtherAddresses
        public bool CheckOtherAddresses
        {
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.CheckOtherAddresses); }
        } // OrganisationInfo.CheckOtherAddresses()


        //================================================================================
        // Property : BlockOtherAddresses
        public bool BlockOtherAddresses
        {
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.BlockOtherAddresses); }
        } // OrganisationInfo.BlockOtherAddresses()

        // PP-1400
        // Property : TemplateScheduledAssign
        public bool TemplateScheduledAssign
        {
            // This reads the bit set from _bTemplateScheduledAssign or from the stored flags.
            get { return m_Flags.HasFlag(DbaseUtils.OrganisationFlags.TemplateScheduledAssign); }
        } // OrganisationInfo.TemplateScheduledAssign()
        #endregion Properties



        //================================================================================
        // Methods : Standard object methods

        #region Standard object methods
        //================================================================================
        // Method : ToString
        public override string ToString()
        {
            // This returns null for an object built from an ID alone that has not been loaded yet.
            return Name;
        } // OrganisationInfo.ToString()
        #endregion Standard object methods



        //============================================================================
        //============================================================================
        // Database Methods

        #region Database Methods
        //===============================================================================
        // Assumes an open dbase connection (which it does not close at the end)
        public void LoadFromDbase(FenveviaDatabase _dBase, bool _bLoadPrices = false)
        {
            // ID must already hold the organisation to fetch, since it is the only parameter
            // passed to the procedure.
            FenveviaTracer.Trace("()");
            SqlDataReader reader = null;
            try
            {
                // The command is bound to the caller's connection, which this method neither opens
                // nor closes.
                SqlCommand sqlComm = new SqlCommand(@"dbo.GetOrganisationDetails", _dBase.Connection);	// create a command object
                sqlComm.CommandType = CommandType.StoredProcedure;						// <<< SP NAME

                sqlComm.Parameters.AddParameter(@"@OrganisationID", SqlDbType.Int, ID);			  // <<< Set the parameters

                FenveviaTracer.Trace(sqlComm);

                // Finally read the data and map it into this client object
                reader = sqlComm.ExecuteReader();

                // Only the first row is read. With no row, every property keeps its previous value
                // and no error is raised. The address is rebuilt by joining five columns with
                // FenveviaAddressInfo.ToStringSeparator.
                if (reader.Read())
                {
                    // Compulsory fields
                    Active = reader.SafeBool("Active");
                    Name = reader.SafeString("OrganisationName");

                    // Address info
                    Address = new FenveviaAddressInfo(reader.SafeString("Address1")    + FenveviaAddressInfo.ToStringSeparator +
                                                 reader.SafeString("Address2")    + FenveviaAddressInfo.ToStringSeparator +
                                                 reader.SafeString("Address3")    + FenveviaAddressInfo.ToStringSeparator +
                                                 reader.SafeString("TownCity")    + FenveviaAddressInfo.ToStringSeparator +
                                                 reader.SafeString("PostCode"), 2, "", "");
                    // Country Info
                    Country = reader.SafeInt("Country");

                    // Archive period
                    ArchivePeriod = reader.SafeInt("ArchivePeriodDays");

                    // ClientOptions info
                    AddressFontName = reader.SafeString("AddressFontName");
                    AddressFontSize = reader.SafeInt("AddressFontSize");
                    LetterIndent = reader.SafeInt("LetterIndent");
                    OptionsID = reader.SafeInt("OptionsID");

                    // Finally the flags
                    m_Flags = reader.SafeInt("OrganisationFlags");

                    // Firm / Client Options (the datetime is returned without date and hence incorrect)
                    if (reader.HasColumn("PostingDeadline"))
                    {
                        // TryParse always overwrites this value, setting TimeSpan.Zero on failure.
                        // An unparseable deadline therefore gives DateTime.MinValue, while "17:30"
                        // gives 17:30 on that date.
                        TimeSpan timespanLastPostingTime = TimeSpan.MinValue;
                        TimeSpan.TryParse(reader.SafeString("PostingDeadline"), out timespanLastPostingTime);
                        LastPostingTime = DateTime.MinValue + timespanLastPostingTime;
                        // ClientOptions is read only when PostingDeadline is present, because both
                        // come from the same optional set of columns.
                        ClientOptionFlags = reader.SafeInt("ClientOptions");
                    }

                    if (reader.HasColumn("UserName"))
                    {
                        AdminUser = reader.SafeString("UserName");
                    }
                    if (reader.HasColumn("Email"))
                    {
                        AdminEmail = reader.SafeString("Email");
                    }
                    // Prices come from the same current row, so they must be read before the
                    // reader is closed in the finally block.
                    if (_bLoadPrices)
                    {
                        LoadPricesFromReader(reader);
                    }


                } // data row read OK
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown. The caller cannot tell a failed load, and
                // properties assigned before the failure keep their new values.
                FenveviaTracer.Error(ex);
            }
            finally
            {
                if (reader != null)
                {
                    // Only the reader is closed here; the connection stays open for the caller.
                    reader.Close();
                }
            }
            FenveviaTracer.Trace("() - return");
            return;
        } // OrganisationInfo.LoadFromDbase()


        //================================================================================
        // Method : LoadPricesFromReader
        public void LoadPricesFromReader(SqlDataReader _sqlReader)
        {
            // A fresh dictionary is swapped in only when a BasePrice column exists; otherwise
            // Pricing is left as it was. Each column is read as text, prefixed with "0" so an
            // empty value parses as zero, then divided by 100. For example, "125" becomes "0125",
            // which is 125 and then 1.25.
            Dictionary<string, decimal> dic = new Dictionary<string, decimal>();
            if (_sqlReader.HasColumn(XML_BASEPRICE))
            {
                dic.Add(XML_BASEPRICE,    decimal.Parse("0" + _sqlReader.SafeString(XML_BASEPRICE))    / new decimal(100));
                dic.Add(XML_FIRSTPREMIUM, decimal.Parse("0" + _sqlReader.SafeString(XML_FIRSTPREMIUM)) / new decimal(100));
                dic.Add(XML_LARGEPREMIUM, decimal.Parse("0" + _sqlReader.SafeString(XML_LARGEPREMIUM)) / new decimal(100));
                dic.Add(XML_ENVPREMIUM,   decimal.Parse("0" + _sqlReader.SafeString(XML_ENVPREMIUM))   / new decimal(100));
                dic.Add(XML_SHEETPRICE,   decimal.Parse("0" + _sqlReader.SafeString(XML_SHEETPRICE))   / new decimal(100));
                dic.Add(XML_MONOPRICE,    decimal.Parse("0" + _sqlReader.SafeString(XML_MONOPRICE))    / new decimal(100));
                dic.Add(XML_COLOURPRICE,  decimal.Parse("0" + _sqlReader.SafeString(XML_COLOURPRICE))  / new decimal(100));

                FenveviaConfigSettings config = new FenveviaConfigSettings();
                // Get VAT rate from configuration, set to -1 if missing, otherwise divide by 100 and add to dictionary
                decimal vatRate = -1;
                // The VAT rate comes from configuration, not the row, and is stored as a fraction.
                // A configured "20" becomes 0.20.
                string sVat = config["VAT Rate"];
                if (sVat.NotEmpty())
                {
                    // A non-numeric setting makes TryParse produce 0, so a zero VAT entry is still
                    // added. An empty setting adds no VAT key, and CalculateMailingCost then skips
                    // VAT.
                    decimal.TryParse(sVat, out vatRate);
                    dic.Add(XML_VATRATE, vatRate / new decimal(100));
                }

                // Replace member dic with local copy
                Pricing = dic;
            }
            // Log out pricing info
            string sLog = "";
            // Values are multiplied back by 100 for the log, so 1.25 shows as "125.0". Below trace
            // level the string stays empty.
            if (FenveviaTracer.TraceLevel >= FenveviaTracer.Level.Trace)
            {
                foreach (KeyValuePair<string, decimal> kvp in Pricing)
                {
                    sLog += kvp.Key + "=" + (kvp.Value * 100).ToString("0.0") + ",";
                }
            }
            FenveviaTracer.Trace("() - returns '{0}'", sLog);
            return;
        } // OrganisationInfo.LoadPricesFromReader()


        //================================================================================
        // Method : SaveToDbase
        public int SaveToDbase(FenveviaDatabase _dBase, int _MaxLicensedUsers = 5)
        {
            FenveviaTracer.Trace("()");

            // The loop repeats the procedure call until it succeeds or WaitAndRetry has pushed
            // iRetryCount to MAX_SQL_RETRIES. Once retries are exhausted the loop ends and the
            // previous ID is returned. Only SqlException is caught, so other exceptions leave the
            // method.
            bool deadlock = true;
            int iRetryCount = 0;
            SqlCommand sqlComm = null;
            while (deadlock && iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    sqlComm = new SqlCommand(@"dbo.AddOrUpdateOrganisationDetails", _dBase.Connection);	// create a command object
                    sqlComm.CommandType = CommandType.StoredProcedure;						// <<< SP NAME

                    sqlComm.Parameters.AddParameter(@"@OrganisationID", SqlDbType.Int, ID);			// <<< Set the parameters
                    sqlComm.Parameters.AddParameter(@"@Active", SqlDbType.Bit, Active);
                    sqlComm.Parameters.AddParameter(@"@OrganisationName", SqlDbType.VarChar, Name);
                    // Address is indexed 0 to 3 for the three lines and town, with the postcode
                    // taken from its own property. A null Address throws a NullReferenceException,
                    // which is not retried.
                    sqlComm.Parameters.AddParameter(@"@Address1", SqlDbType.VarChar, Address[0]);
                    sqlComm.Parameters.AddParameter(@"@Address2", SqlDbType.VarChar, Address[1]);
                    sqlComm.Parameters.AddParameter(@"@Address3", SqlDbType.VarChar, Address[2]);
                    sqlComm.Parameters.AddParameter(@"@TownCity", SqlDbType.VarChar, Address[3]);
                    // The county is always sent as 0; no property holds it.
                    sqlComm.Parameters.AddParameter(@"@County", SqlDbType.Int, 0);
                    sqlComm.Parameters.AddParameter(@"@PostCode", SqlDbType.VarChar, Address.PostCode);
                    // A Country of zero or below is sent as 223 instead.
                    sqlComm.Parameters.AddParameter(@"@Country", SqlDbType.Int, Country > 0 ? Country : 223);
                    sqlComm.Parameters.AddParameter(@"@AddressFontName", SqlDbType.VarChar, AddressFontName);
                    sqlComm.Parameters.AddParameter(@"@AddressFontSize", SqlDbType.Int, AddressFontSize);
                    sqlComm.Parameters.AddParameter(@"@ArchivePeriodDays", SqlDbType.Int, ArchivePeriod);
                    sqlComm.Parameters.AddParameter(@"@OrganisationFlags", SqlDbType.Int, m_Flags);
                    sqlComm.Parameters.AddParameter(@"@LetterIndent", SqlDbType.Int, LetterIndent);
                    sqlComm.Parameters.AddParameter(@"@OptionsID", SqlDbType.Int, OptionsID);
                    sqlComm.Parameters.AddParameter(@"@MaxUsers", SqlDbType.Int, _MaxLicensedUsers);
                    // The procedure's RETURN value is captured through this parameter and becomes
                    // the new ID after execution.
                    sqlComm.Parameters.Add(new SqlParameter(@"@returnValue", SqlDbType.Int));
                    sqlComm.Parameters[@"@returnValue"].Direction = ParameterDirection.ReturnValue;

                    FenveviaTracer.Trace(sqlComm);
                    sqlComm.ExecuteNonQuery();
                    // ID is overwritten only after ExecuteNonQuery succeeds, so a failed attempt
                    // leaves it unchanged for the next retry.
                    ID = int.Parse(sqlComm.Parameters[@"@returnValue"].Value.ToString());
                    deadlock = false;
                }

                // database error: wait and retry
                catch (SqlException ex)
                {
                    // sqlComm is assigned at the top of the try block, so it is set whenever a
                    // SqlException reaches here.
                    FenveviaDatabase.WaitAndRetry(ex, ref iRetryCount, sqlComm.CommandText);
                }
            }
            FenveviaTracer.Trace("() - returns " + ID);
            return ID;
        } // OrganisationInfo.SaveToDbase()
        #endregion Database Methods

        // Calculate price for mailing according to supplied pricing info
        static public string CalculateMailingCost(Dictionary<string, decimal> _dicPricing, bool _bFirst, bool _bColour, bool _bSimplex, string[] asAddress, int[] aPages, int paperSize, string _csvFilePath = null)
        {
            // This trace also reads both array lengths, so null arrays throw here. The loop takes
            // one page count per address, so aPages needs at least as many entries as asAddress.
            FenveviaTracer.Trace("(_bFirst={0}, _bColour={1}, _bSimplex={2}, [asAddress={3}], [aPages={4}], paperSize={5}, _csvFilePath={6})", _bFirst, _bColour, _bSimplex, asAddress.Length, aPages.Length, paperSize, _csvFilePath);
            decimal runningCost = 0;
            string sCost = Raldator.LibUtils.Properties.Resources.Organisation_Unknown;
            // A "multiple addresses" posting can have different costs per address
            for (int i = 0; i < asAddress.Length; i++)
            {
                // if caller specifies first class, then add fcp
                decimal mailCost = _dicPricing[XML_BASEPRICE];
                // mailCost starts from BasePrice, which must be present or the indexer throws
                // KeyNotFoundException. The first-class premium is added only when requested and
                // when the key exists.
                if (_bFirst && _dicPricing.ContainsKey(XML_FIRSTPREMIUM))
                {
                    mailCost += _dicPricing[XML_FIRSTPREMIUM];
                }
                // if caller specifies mono, then add monocost for each page after 2
                if (!_bColour && _dicPricing.ContainsKey(XML_MONOPRICE))
                {
                    // Mono charges only pages beyond the second. For example, 5 pages at 0.10 adds
                    // 3 × 0.10 = 0.30, and 1 or 2 pages add nothing.
                    mailCost += Math.Max(0, aPages[i]-2) * _dicPricing[XML_MONOPRICE];
                }
                // if caller specifies colour, then add colour cost for every page
                if (_bColour && _dicPricing.ContainsKey(XML_COLOURPRICE))
                {
                    // Colour charges every page. For example, 5 pages at 0.20 adds 1.00.
                    mailCost += aPages[i] * _dicPricing[XML_COLOURPRICE]; // Colour cost is once per page
                }
                // No matter the colour, charge for each sheet
                if (_dicPricing.ContainsKey(XML_SHEETPRICE))
                {
                    // Simplex uses one sheet per page, and duplex rounds half the pages up. The
                    // first sheet is free. For example, 5 duplex pages give (5+1)/2 = 3 sheets, so
                    // 2 sheets are charged.
                    int sheets = _bSimplex ? aPages[i] : (aPages[i] + 1) / 2;
                    mailCost += Math.Max(0, sheets-1) * _dicPricing[XML_SHEETPRICE];
                }

                // Add cost for address to running total
                runningCost +=  mailCost;
            }
            if (_dicPricing.ContainsKey(XML_VATRATE))
            {
                // The net total and the VAT are each rounded to 2 places, away from zero, before
                // adding. For example, 1.235 at a rate of 0.20 gives 1.24 + 0.25 (from 0.247) =
                // 1.49.
                decimal vat = runningCost * _dicPricing[XML_VATRATE];
                sCost = string.Format("{0:c}", Math.Round(runningCost, 2, MidpointRounding.AwayFromZero) + Math.Round(vat, 2, MidpointRounding.AwayFromZero));
            }
            else
            {
                // With no VAT key, the unrounded total is passed straight to the currency format.
                // An empty address list formats 0.
                sCost = string.Format("{0:c}", runningCost);
            }

            FenveviaTracer.Trace("() - returns '{0}' ", sCost);
            return sCost;
        } // OrganisationInfo.CalculateMailingCost()

    } // PostalPro.OrganisationInfo{}
} // Raldator.LibUtils namespace closes
