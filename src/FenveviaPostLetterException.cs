/*
 * Defines the exceptions raised while posting a letter. FenveviaPostLetterException carries an
 * ErrorCodes value, a second InnerMessage and a Warning flag, and one constructor accepts the code
 * as text. FenveviaPreSubmitValidationException is a separate exception that holds only a message.
 */
using System;

namespace Raldator.LibUtils
{
	/// <summary>
	/// Customised Exceptions
	/// </summary>
	public class FenveviaPostLetterException : Exception
	{
        public enum ErrorCodes
        {
            /// <summary>
            /// Codes are numbered from 0 in declaration order, so FileTooBig is 12.
            /// </summary>
            Generic = 0,
            NotLoggedIn,
            BadOrgDetails,
            BadPageSize,
            InvalidAddress,
            AmbiguousAddress,
            NotEnoughAddress,
            OtherAddresses,
            CsvLineCorrupt,
            SplitCorrupt,
            PdfConvertFail,
            InvalidCcAddress,
            FileTooBig
        }

        public bool Warning { get; protected set; }
        public string InnerMessage { get; protected set; }
        public ErrorCodes Code { get; protected set; }

		public FenveviaPostLetterException(string _sMsg) : base(_sMsg) 
        { Code = ErrorCodes.Generic;  Warning = false; }
		/// <summary>
		/// blockWeb is stored in Warning, which is the only flag the class keeps.
		/// </summary>
		public FenveviaPostLetterException(ErrorCodes _Code, string _sMessage, string _sInner, Boolean blockWeb = false) : base(_sMessage) 
        { Code = _Code; InnerMessage = _sInner;  Warning = blockWeb; }
        // For user string conversion
		public FenveviaPostLetterException(string _sCode, string _sMessage, string _sInner, Boolean _bWarning = false) : base(_sMessage)
		{
			// Starts at Generic and keeps it when no enum name matches _sCode under Is; the loop
			// stops at the first match.
			Code = ErrorCodes.Generic;
			foreach ( ErrorCodes ec in (ErrorCodes[])Enum.GetValues(typeof(ErrorCodes)))
			{
				if ( ec.ToString().Is(_sCode) ) { Code = ec;  break; }
			}
			InnerMessage = _sInner;
			Warning = _bWarning;
		}
		/// <summary>
		/// Message and InnerMessage are joined by CRLF; a null InnerMessage adds nothing after the
		/// break.
		/// </summary>
		public string ToUserString() { return this.Message + "\r\n" + this.InnerMessage; }
	}

    /// <summary>
    /// Derives directly from Exception rather than from FenveviaPostLetterException, so a handler
    /// for one does not catch the other.
    /// </summary>
    public class FenveviaPreSubmitValidationException : Exception
    {
        public FenveviaPreSubmitValidationException(string _sMsg) : base(_sMsg) { }
    }
}
