using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using Raldator.LibUtils;
using Raldator.LibUtils.Properties;


namespace Raldator.LibUtils
{
    public class SSCUtils
    {
        /// <summary>
        /// Returns the first SSC found for the postcode and sets the zone from the same row. The
        /// zone stays ' ' when no row is found, and then the method throws
        /// MailsortSSCNotFoundException.
        /// </summary>
        public static string GetSSCFromPostCode(string _sPostCode, out char _cZone, FenveviaDatabase _dbase)
        { 
            // From http://www.royalmail.com/downloads/Royal_Mail_Sortation_Scheme_Codes_Sept_2011.pdf
            // POST TOWN DMM					DMM SSC		Pallet Group	Tray Presort Group	POSTCODE
            // ... Tray Grouping = Postcode District
            // BL0 6XX  8	BLACKBURN	NWYP/D		D 8 - Printworks	NWYP/D		Local Sorter = Postcode Sector (maybe)	A	DMM1C	BB1 - BB19

            // Convert parameters into post code components
            FenveviaTracer.Trace("(sPostCode={0})", _sPostCode);
            string sSSC = "";
            string sOutCode = "";
            char cSector = ' ';
            _cZone = ' ';

            // Validate to UK standard is assumed by previous vetting via MkzeAddressApi, but in case of batch...
            int sep = _sPostCode.IndexOf(' ');
            // A leading space gives sep == 0, so such input takes the unspaced branch below.
            if (sep > 0)
            {
                // Standard UK post code spaced into 2 groups
                var asParts = _sPostCode.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                sOutCode = asParts[0];
                // The sector is the first character of the last group, e.g. "BB1 6XX" gives out
                // code "BB1" and sector '6'. Any middle groups are ignored.
                cSector = asParts[asParts.Length - 1].Length > 0 ? asParts[asParts.Length - 1][0] : ' ';
            }
            else
            {
                // No spaces in pc
                sep = _sPostCode.Length;
                // sep > 3 keeps at least one out-code character before the digit and two letters,
                // e.g. "BB16XX" gives "BB1" and '6'.
                if (sep > 3 && Char.IsLetter(_sPostCode[sep - 1]) && Char.IsLetter(_sPostCode[sep - 2]) && Char.IsDigit(_sPostCode[sep - 3]))
                {
                    // Pattern matches ^[A-Z]{2,3}[0-9]{0,2}[0-9][A-Z][A-Z]$
                    sOutCode = _sPostCode.Left(_sPostCode.Length - 3);
                    cSector = _sPostCode[_sPostCode.Length - 3];
                }
                // could be something like FINLANDIA (city name)
                else if (sep > 0 && Char.IsDigit(_sPostCode.LastChar()))
                {
                    // Pattern is ^[A-Z]+[0-9]+/ assumed from previous validation
                    sOutCode = _sPostCode;
                }
            }
            // The finally block closes the reader even when the not-found exception is thrown from
            // inside the try.
            SqlDataReader rdr = null;
            try
            {
                var cmd = new SqlCommand("dbo.GetSSCfromPostCode", _dbase.Connection);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddParameter("@out_code", SqlDbType.VarChar, sOutCode);
                cmd.Parameters.AddParameter("@sector", SqlDbType.Char, cSector);
                FenveviaTracer.Trace(cmd);
                rdr = cmd.ExecuteReader();
                // Only the first row is used.
                if (rdr.Read())
                {
                    sSSC = rdr.SafeString("SSC");
                    _cZone = rdr.SafeChar("Zone");
                }
                else
                {
                    throw new MailsortSSCNotFoundException(_sPostCode);
                }
            }
            finally { if (rdr != null) { rdr.Close(); } }
            FenveviaTracer.Trace("() - returns '{0}'", sSSC);
            return sSSC;
        } // GetSSCFromPostCode()

        /// <summary>
        /// On a static method this locks on the type, so calls to this method never overlap.
        /// GetSSCFromPostCode has no such lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string GetSSCFromPostTown(string _sPostTown, FenveviaDatabase _dbase)
        {  
            // From http://www.royalmail.com/downloads/Royal_Mail_Sortation_Scheme_Codes_Sept_2011.pdf
            // POST TOWN					DMM SSC		Pallet Group	Tray Presort Group	POSTCODE
            // BLACKBURN (NORTH EAST)		BNXP		ONR Urban		10 ONR Urban		BB1 - BB19

            FenveviaTracer.Trace("(sPostTown={0})", _sPostTown);
            string sSSC = "";

            // Special case - check for village names containing 'shire', and throw exception for safety!
            var sTown = _sPostTown.ToUpper();
            // Any town containing SHIRE anywhere is rejected before the database is queried.
            if (sTown.Contains("SHIRE"))
            {
                throw new MailsortSSCNotFoundException(_sPostTown);
            }
            // Special cases - there are some double-barrelled places
            var aDblStop = new string[]
            {
                "BLANDFORD FORUM",
                "BROUGHTON IN FURNESS",
                "BUCKHURST HILL",
                "CATTERICK GARRISON",
                "LLANWRTYD WELLS",
                "NEWBIGGIN BY THE SEA",
                "ROWLAND'S CASTLE",
                "STOURPORT ON SEVERN",
                "STRATFORD UPON AVON",
                "TUNBRIDGE WELLS",
                "WESTCLIFF ON SEA"
            };

            // Special case - check for village names that are just too long
            if (sTown.Length > 10 && sTown[9] == ' ' && !sTown.Substring(0, 7).Contains(" "))
            {
                // has 3 words, but the 7th character is not a space.
                // 10 chars is likely too long for 1st 2 words, so cut it off.
                // Account for special cases
                bool IsDblStop = false;
                // Exact, upper-case match only. "TUNBRIDGE WELLS" has a space at index 9 and none
                // in its first 7 characters, so only this list lets it through.
                foreach(string s in aDblStop)
                {
                    if (sTown == s) 
                    {
                        IsDblStop = true;
                        break;
                    }
                }
                if (!IsDblStop)
                {
                    throw new MailsortSSCNotFoundException(_sPostTown);
                }
            }

            // It is likely that the sortation scheme is the 1sr 2 words only.
            // e.g. WESTON SUPER MARE will become just WESTON

            // It is possible that a list of village names could be titled as the major town
            // e.g. LUTTERWORTH has villages of ASFORDBY, FENNY DRAYTON, SO THE LIST TITLE COULD BE ASFORDBY
            // BUT WE HAVE NO WAY OF KNOWING THIS, SO WE WILL REJECT THOSE ADDRESSES.

            SqlDataReader rdr = null;
            try
            {
                var cmd = new SqlCommand("dbo.GetSSCfromPostTown", _dbase.Connection);
                cmd.CommandType = CommandType.StoredProcedure;
                // The full upper-cased name is sent, not shortened to its first words.
                cmd.Parameters.AddParameter("@town", SqlDbType.VarChar, sTown);
                FenveviaTracer.Trace(cmd);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    sSSC = rdr.SafeString("SSC");
                }
                else
                {
                    throw new MailsortSSCNotFoundException(_sPostTown);
                }
            }
            finally { if (rdr != null) { rdr.Close(); } }
            FenveviaTracer.Trace("() - returns '{0}'", sSSC);
            return sSSC;
        } // GetSSCFromPostTown()
    } // SSCUtils
} // Raldator.LibUtils
