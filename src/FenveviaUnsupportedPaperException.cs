/*
 * Exception for paper outside the supported sizes, with a fixed message, a caller's text, or a
 * rectangle's size.
 */
using Raldator.LibUtils.Properties;
using System;

namespace Raldator.LibUtils
{
    public class FenveviaUnsupportedPaperException : Exception
    {
        public FenveviaUnsupportedPaperException(FenveviaPaperInfo _paper) 
				: base(Resources.Paper_Paper_Size_Not_Supported) { }

		/// <summary>
		/// Width and height are converted to millimetres and truncated to whole numbers.
		/// </summary>
		public FenveviaUnsupportedPaperException(iTextSharp.text.Rectangle _rc) 
				: base(String.Format(Resources.Paper_Paper_Size_Not_Supported1, (int)FenveviaPaperInfo.Pt2Mm(_rc).Width, (int)FenveviaPaperInfo.Pt2Mm(_rc).Height)) { }
		public FenveviaUnsupportedPaperException(string _s)
			: base(_s) { }
     
    } // FenveviaUnsupportedPaperException()
} // Raldator.LibUtils
