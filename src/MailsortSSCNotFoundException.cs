/*
 * Exception whose message is the no-SSC-found resource text followed by the given address.
 */
using Raldator.LibUtils.Properties;
using System;

namespace Raldator.LibUtils
{
    public class MailsortSSCNotFoundException : Exception
    {
        public MailsortSSCNotFoundException(string _sAddr)
            : base(Resources.SSCutils_No_SSC_Found + " " + _sAddr) { }
    } // MailsortSSCNotFoundException
} // Raldator.LibUtils
