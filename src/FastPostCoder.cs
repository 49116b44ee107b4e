namespace Raldator.LibUtils

{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Drawing;
    using Raldator.LibUtils;
    using Allies.PostCoderNet;
    using System.IO;
    using HiQPdf;

    /// <summary>
    /// Wraps one PostCoderAPI session. The constructor takes a static lock and holds it until
    /// Close, so only one instance works at a time.
    /// </summary>
    public class FastPostCoder
    {
        /// <summary>
        /// Static, so the control file path found by the first construction is reused by later
        /// instances.
        /// </summary>
        private static string m_sCtlfile = "";
        private PostCoderAPI m_PCAPI;
        private static object m_Lock = new Object();

        // ---------------------------------------------------------------------
        public FastPostCoder()
        {
            // Throws FileNotFoundException when no control file is found; in that case the lock is
            // never taken.
            FenveviaTracer.Trace("()");

            // Initialise Postcoder
            PostcoderServices.FindControlFile(ref m_sCtlfile);
            // Loading PCAPI could take up to 10 secs, buffering pages using 1 Postcoder extnsion
            // Error: "Javascript Error 1262: Too much recursion during compilation"
            // Solution: Use a second instance of iis accessing a different pcapi connection file, 
            //              one referring to pcapi40.dll the other pcapi40b.dll

            if (m_sCtlfile.IsEmpty())
            {
                m_PCAPI = null;
                throw new FileNotFoundException(Properties.Resources.PostcoderServices_Postcoder_Not_Installed);
            }
            // Held past the constructor and released only in Close, which must run on this same
            // thread.
            System.Threading.Monitor.Enter(m_Lock);

            try
            {
                m_PCAPI = new PostCoderAPI();
                short RetVal = m_PCAPI.Init(m_sCtlfile);
                // Init results 0, 1235 and 1262 all count as success; any other value throws with
                // the library's last error text.
                if (RetVal != 0 && RetVal != 1235 && RetVal != 1262)
                {
                    // Get last error
                    string LastError = "";
                    short LastErrorCode = 0;
                    m_PCAPI.GetLastErrMsg(ref LastError, ref LastErrorCode);
                    throw new Exception(Properties.Resources.PostcoderServices_Postcoder_Error + " " + LastError);
                }
            }
            catch (Exception)
            {
                // Close here releases the lock taken above, so a failed construction leaves
                // nothing held.
                Close();
                throw;
            }

            FenveviaTracer.Trace("() - return");
        }

        // ---------------------------------------------------------------------
        public void Close()
        {
            // Must be called exactly once per constructed instance, because Monitor.Exit fails
            // when this thread does not hold the lock.
            FenveviaTracer.Trace("()");
            try
            {
                // Uninitialise Postcoder
                if (m_PCAPI != null)
                {
                    m_PCAPI.Close();
                    m_PCAPI = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(m_Lock);
            }
        }

        // ---------------------------------------------------------------------
        /// <summary>
        /// Returns the correct Delivery Point Suffix for an address.  For invalid addresses, a confidence level is returned in _Confidence,
        /// but no DPS is returned
        /// </summary>
        /// <param name="_Address">
        /// The address as a FenveviaAddressInfo object - 
        /// [0] is a house number or name, => PAF RECORDED DELIVERY ADDRESS LINE 1, additional info, street, place, town, county, postcode
        /// [1] is a street name, => PAF RECORDED DELIVERY ADDRESS LINE 2, additional info, place, town, county, postcode
        /// [2] is a place name, => PAF RECORDED DELIVERY ADDRESS LINE 3, additional info, town, county, postcode
        /// [3] is a town, => PAF RECORDED DELIVERY ADDRESS LINE 4, additional info, county, postcode
        /// [4] is a county => PAF RECORDED DELIVERY ADDRESS LINE 5, additional info, postcode
        /// [5] is a postcode => PAF RECORDED DELIVERY ADDRESS LINE 6, country
        /// 
        /// At most, only the first three arrays are likely to be populated, and at least two will be.
        /// 
        /// If it is possible that an array can hold multiple lines, then the lines are seperated by \n, except for the postcode.
        /// For example, _Address[2] may be:
        /// "HUDDERSFIELD RD\nLONGLEY" - (2 lines).
        /// </param>
        /// <returns></returns>
        public string GetAddressDPS(FenveviaAddressInfo _Address, ref FenveviaAddressInfo.AddressConfidence _Confidence, ref string _sModifiedPostCode)
        {
            // Tries RapidAddress first, then MatchAny, and reads the "DPX:" tag only when a match
            // is accepted. Otherwise it returns an empty string.
            FenveviaTracer.Trace("('" + _Address + "')");

            short Begin = 0;
            int DPID = 0;
            short DPS = 0;
            string DPSout = "";
            string strData = "";
            string strDataOut = "";
            _Confidence = FenveviaAddressInfo.AddressConfidence.Unknown;
            bool bGood = false;
            short RetVal = m_PCAPI.RapidAddress(_Address.ToString("-1"), ref Begin, ref DPID, ref DPS, ref strData, ref strDataOut);
            if (0 <= RetVal && RetVal <= 2)
            {
                if (Begin == 1 && DPS >= 0)
                {
                    // Setting RetVal to 1 means this path reports Correct and never
                    // PostcodeModified.
                    RetVal = 1;
                    bGood = true;
                }
                else
                {
                    // Get list of premises for primary DPID returned
                    string sPremsFirstPostCode = "";
                    string sPremsAllPostCodes = "";
                    int nPCs = m_PCAPI.GetPremsForPC(DPID, ref sPremsFirstPostCode, ref sPremsAllPostCodes);
                    if (nPCs == 1)
                    {
                        RetVal = 1;
                        bGood = true;
                        // A single premises with no DPS is read at DPS 0.
                        if (DPS < 0)
                            DPS = 0;
                    }
                    else if (nPCs > 1)
                    {
                        // Look for match in premises list to get correct DPS value
                        bGood = SearchForPremises(_Address, sPremsAllPostCodes, ref DPS);
                        if (bGood)
                            RetVal = 1;
                    }
                }
            }

            // Yields the rest of this time slice to other ready threads between the two lookups.
            System.Threading.Thread.Sleep(0);

            if (!bGood)
            {
                // Try another method
                RetVal = m_PCAPI.MatchAny(_Address.ToString("-1"), ref Begin, ref DPID, ref DPS);
                // Only MatchAny results 1 to 3 are examined; any other value skips straight to the
                // confidence mapping.
                if (RetVal >= 1 && RetVal <= 3)
                {
                    if (Begin == 1 && DPS >= 0)
                    {
                        bGood = true;
                    }
                    else
                    {
                        // End if PAF returned correct DPS                            
                        for (int i = 0; i < Begin; i++)
                        {
                            // Candidates after the first are tried only while their match score
                            // stays at 80 or above.
                            if (i > 0)
                            {
                                int score = m_PCAPI.GetMatchScore(i);
                                if (score < 80)
                                    break;                                    
                            }
                            string sPremsFirstPostCode = "";
                            string sPremsAllPostCodes = "";
                            // The loop index itself is passed as DPID to GetPremsForPC.
                            DPID = i;
                            int nPCs = m_PCAPI.GetPremsForPC(DPID, ref sPremsFirstPostCode, ref sPremsAllPostCodes);
                            if (i == 0 && nPCs == 1)
                            {
                                bGood = true;
                                if (DPS < 0)
                                {
                                    DPS = 0;
                                }
                                break;
                            }
                            else if (nPCs > 1)
                            {
                                // Look for match in premises list to get correct DPS value
                                bGood = SearchForPremises(_Address, sPremsAllPostCodes, ref DPS);
                                if (bGood)
                                    break;
                            }

                        }
                    }
                }

                System.Threading.Thread.Sleep(0);

                if (!bGood)
                {
                    // A MatchAny result of 1 to 3 is still accepted, with the tags read from DPID
                    // 0 and DPS 0.
                    if (1 <= RetVal && RetVal <= 3)
                    {
                        // Bad address - Not found in PAF - 
                        DPID = 0;   // What matched
                        DPS = 0;    // Premises (DPS) to be found
                        bGood = true;
                    }
                }
            }
            if (bGood)
            {
                _Confidence = FenveviaAddressInfo.AddressConfidence.Correct;
                m_PCAPI.GetTag(DPID, DPS, "DPX:", ref DPSout);
                if (RetVal == 2)
                {
                    _Confidence = FenveviaAddressInfo.AddressConfidence.PostcodeModified;
                    string sPostCode = "";
                    // A GetTag result below 6 leaves _sModifiedPostCode unchanged.
                    if (m_PCAPI.GetTag(DPID, DPS, "PCD:", ref sPostCode) >= 6)
                    {
                        _sModifiedPostCode = sPostCode;
                    }
                }
            }
            else if (0 < RetVal && RetVal <= 5)
            {
                // Relies on AddressConfidence values 1 to 5 matching these return codes. For
                // example, RetVal 4 becomes (AddressConfidence)4, while RetVal 0 falls through to
                // Invalid.
                _Confidence = (FenveviaAddressInfo.AddressConfidence)RetVal;
            }
            else
            {
                _Confidence = FenveviaAddressInfo.AddressConfidence.Invalid;
            }
            FenveviaTracer.Trace("() - returns '{0}'", DPSout);
            return DPSout;
        }


        // ---------------------------------------------------------------------
        private bool SearchForPremises(FenveviaAddressInfo _Address, String _sPremsList, ref short _dpno)
        {
            // On a match, _dpno is set to the index of the matched premises entry; otherwise it is
            // left unchanged.
            bool bPremFound = false;

            // Split Prems List on CR
            string[] pl = _sPremsList.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Iterate through only the first 3 lines of the address
            for (int i = 0; i < Math.Min(_Address.NumLines, 3) && !bPremFound; i++)
            {
                // Strip out all punctuation characters
                string sAddressLine = stripPunctuation(_Address[i]);

                // Iterate through Premises List, stopping when we have our first (longest) match
                for (int j = pl.Length - 1; j > 0; j--)
                {
                    // An entry that strips to an empty string matches any address line, because
                    // IndexOf("") returns 0.
                    string sPrems = stripPunctuation(pl[j]);
                    if (sAddressLine.IndexOf(sPrems, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        _dpno = (short)j;
                        bPremFound = true;
                        break;
                    }
                }
            }
            return bPremFound;
        }

        // ============================================================
        private static string stripPunctuation(string _str)
        {
            // Keeps only letters and digits, spaces included in what is removed. For example,
            // "12a, High St." becomes "12aHighSt".
            char[] ca = _str.ToCharArray();
            ca = Array.FindAll(ca, c => Char.IsLetterOrDigit(c));
            return new string(ca);
        }

        // ============================================================
    }
}
