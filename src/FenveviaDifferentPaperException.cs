/*
 * Exception whose message is the resource text on differing paper sizes, then the caller's detail.
 */
using System;
using Raldator.LibUtils.Properties;


namespace Raldator.LibUtils
{
    public class FenveviaDifferentPaperException : Exception
    {
        public FenveviaDifferentPaperException(string _sMsg) 
			: base(Resources.Paper_Paper_Sizes_Different + " " + _sMsg) { }
    } // FenveviaDifferentPaperException()
} // Raldator.LibUtils
