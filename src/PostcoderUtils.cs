/*
 * Wraps the PostCoder address library for one-off calls and computes a postcode check character.
 * PostcoderServices keeps the control-file path in a static field that FindControlFile fills from
 * the registry. It runs PostcoderLicensed and GetAddressesInPostcode under one static lock, and
 * each of them creates, initialises and closes its own PostCoderAPI inside that lock. Init results
 * 0, 1235 and 1262 count as success in both. CalculateCBCCheckDigit is plain arithmetic on
 * characters, and the two exception types carry only a message.
 */
namespace Raldator.LibUtils
{
    using System;
    using System.Data;
    using System.Threading;
    using System.Web;
    using Allies.PostCoderNet;
    using Microsoft.Win32;

    // =========================================================================
    public class PostcoderNotUniquePremisesException : Exception
    {
        public PostcoderNotUniquePremisesException(string _sMessage)
            : base(_sMessage)
        {
        }
    }
    // =========================================================================

    // =========================================================================
    public class PostcoderInvalidAddressException : Exception
    {
        public PostcoderInvalidAddressException(string _sMessage)
            : base(_sMessage)
        {
        }
    }
    // =========================================================================

    // =========================================================================
    public class PostcoderServices
    {
        /// <summary>
        /// Cached control-file path; it stays empty until a registry lookup finds the install
        /// folder, so a failed lookup is tried again on the next call.
        /// </summary>
        static string ctlfile = "";
        /// <summary>
        /// Held for the whole lifetime of each PostCoderAPI in this class, so only one instance
        /// here is initialised at a time.
        /// </summary>
        static object m_Lock = new Object();

        // ---------------------------------------------------------------------
        public static void FindControlFile(ref string _sCtlfile)
        {
            // Does nothing when the caller's path is already set, so passing the static field
            // makes the registry read happen once.
            if (String.IsNullOrEmpty(_sCtlfile))
            {
                string sInstallDir = "";
                try
                {
                    // A failure to read the registry is treated like a missing value.
                    sInstallDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Allies Computing\PostCoder API", "InstallDir", "");
                }
                catch
                {
                }
                if (String.IsNullOrEmpty(sInstallDir))
                {
                    // Look in other place due to Win64 madness
                    if (Utils.Is64BitWindows())
                    {
                        // On 64-bit Windows a 32-bit install registers under Wow6432Node, which
                        // the plain key does not show to a 64-bit process.
                        sInstallDir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Allies Computing\PostCoder API", "InstallDir", "");
                    }
                }
                if (!String.IsNullOrEmpty(sInstallDir))
                {
                    // The folder is used as stored, so the registry value must end with a path
                    // separator for this to name a file inside it.
                    _sCtlfile = sInstallDir + @"pcutils.ctl";
                }
            }
        }

        // ---------------------------------------------------------------------
        public static bool PostcoderLicensed(out string strError)
        {
            strError = "";
            bool isLicensed = false;
            short RetVal = 0;
            PostCoderAPI objPC = null;
            try
            {
                System.Threading.Monitor.Enter(m_Lock);
                objPC = new PostCoderAPI();
                FindControlFile(ref ctlfile);
                RetVal = objPC.Init(ctlfile);
                // Only Init's return code decides the result; the instance is not used for any
                // lookup.
                if (RetVal == 0 || RetVal == 1235 || RetVal == 1262)
                {
                    isLicensed = true;

                }
                else
                {
                    short LastErrorCode = 0;
                    try
                    {
                        objPC.GetLastErrMsg(ref strError, ref LastErrorCode);

                        // On failure strError reads RetVal:<code>, LastError:<code> <message>, or
                        // holds the exception text if reading the message threw.
                        strError = string.Format("RetVal:{0}, LastError:{1} {2}", RetVal, LastErrorCode, strError);
                        FenveviaTracer.Info("() - " + strError);
                    }
                    catch (Exception ex)
                    {
                        FenveviaTracer.Error(ex);
                        strError = ex.ToString();
                    }

                }
            }
            finally
            {
                objPC.Close();
                System.Threading.Monitor.Exit(m_Lock);
            }
            return isLicensed;
        }

        // ---------------------------------------------------------------------
        public static string GetAddressesInPostcode(string strPostcode)
        {
            short RetVal = 0;
            string strOut = "";
            PostCoderAPI objPC = null;
            try
            {
                System.Threading.Monitor.Enter(m_Lock);
                objPC = new PostCoderAPI();
                FindControlFile(ref ctlfile);
                RetVal = objPC.Init(ctlfile);
                if (RetVal == 0 || RetVal == 1235 || RetVal == 1262)
                {
                    short begin = 0;
                    int dpid = 0;
                    short dpno = 0;
                    // Only the postcode is matched. A begin above 0 means at least one match, and
                    // both the street text and the premises are then read for match 0.
                    objPC.MatchAddress(strPostcode, ref begin, ref dpid, ref dpno);
                    if (begin > 0)
                    {
                        string sPostCodeAddress = "";
                        objPC.GetThorough(0 /* _dpid */, dpno, ref sPostCodeAddress);
                        System.Globalization.CultureInfo cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                        System.Globalization.TextInfo textInfo = cultureInfo.TextInfo;
                        // Everything before the last comma is title-cased, and the county part
                        // keeps its case: HIGH STREET, LEEDS, WEST YORKSHIRE becomes " High
                        // Street, Leeds, WEST YORKSHIRE" plus a newline. Text with no comma makes
                        // Substring throw, and the empty catch turns that into an empty result.
                        int CountySeperator = sPostCodeAddress.LastIndexOf(',');
                        string strCounty = sPostCodeAddress.Substring(CountySeperator);
                        sPostCodeAddress = " " + textInfo.ToTitleCase(sPostCodeAddress.Substring(0, CountySeperator).ToLower()) + strCounty + Environment.NewLine;
                        string sFirstPostCode = "";
                        string sPremsPostCodeList = "";
                        objPC.GetPremsForPC(0/* _dpid*/, ref sFirstPostCode, ref sPremsPostCodeList);
                        string[] asPremises = sPremsPostCodeList.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string PreAdd in asPremises)
                        {
                            strOut += textInfo.ToTitleCase(PreAdd.ToLower());
                            // A premise ending in a digit joins the street with just the leading
                            // space, any other with a comma: FLAT 1 gives "Flat 1 High Street,
                            // ..." and ROSE COTTAGE gives "Rose Cottage, High Street, ...".
                            if (!char.IsDigit(strOut.LastChar()))
                            {
                                strOut += ",";
                            }
                            strOut += sPostCodeAddress;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Any failure is swallowed and the text built so far is returned, which may be
                // empty.
                if (objPC != null) objPC.Close();
                System.Threading.Monitor.Exit(m_Lock);
            }

            return strOut;
        }

        // ---------------------------------------------------------------------
        public static char CalculateCBCCheckDigit(string strPostcode, string strDPS)
        {
            // Each character gets a value from 0 to 35 and is placed on a grid six wide. The row
            // and column numbers are summed separately, and the two sums, reduced mod 6, pick the
            // row and column of the result character in the same grid.
            int charValue, offset1, offset2;
            char Result;

            // Remove gap from postcode
            string strString = strPostcode.Replace(" ", "") + strDPS;

            offset1 = offset2 = 0;

            foreach (char c in strString)
            {
                // Characters below 'A' are taken as digits (0-9) and capitals as A=10 to Z=35;
                // lowercase or other characters give values outside 0-35.
                if (c < 65) charValue = c - 48;
                else charValue = c - 55;

                var c1 = charValue / 6 + 1;
                // Rows and columns are numbered 1 to 6, with 6 counted as 0.
                if (c1 > 5) c1 = 0;     // To get correct checkdigit
                offset1 += c1;

                var c2 = charValue % 6 + 1;
                if (c2 > 5) c2 = 0;     // To get correct checkdigit
                offset2 += c2;
            }

            // A remainder r becomes r-1 and a remainder of 0 becomes 5, which turns the 1-based
            // sum back into a 0-based index.
            offset1 = (offset1 % 6);
            if (offset1 > 0)
                offset1 -= 1;
            else
                offset1 = 5;

            offset2 = (offset2 % 6);
            if (offset2 > 0)
                offset2 -= 1;
            else
                offset2 = 5;

            // Worked example, postcode A1 and DPS B: the values are 10, 1 and 11; the row sum is
            // 2+1+2=5 and the column sum 5+2+0=7; these give 4 and 0, and 4*6+0=24 maps to 'O'.
            Result = (char)(offset1 * 6 + offset2);

            // 0-9 map back to '0'-'9', and 10-35 map to 'A'-'Z'.
            if (Result < 10)
                Result = (char)(Result + 48);
            else
                Result = (char)(Result + 55);

            return (Result);
        }
    }
    // =========================================================================
}
