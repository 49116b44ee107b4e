using System;

namespace Raldator.LibUtils
{
	// Thrown by FenveviaCsvFileReader (and FenveviaCsvFileProcessor) for a CSV header or line
	// that can't be used: a missing or second PostCode column, too many or too few fields,
	// an insertion variable with no column.
	public class FenveviaInvalidCSVLineException : Exception
	{
		/// <summary>
		/// Carries only the message, with no inner exception.
		/// </summary>
		public FenveviaInvalidCSVLineException(string _sMessage)
			: base(_sMessage) { }
	} // FenveviaInvalidCSVLineException
} // Raldator.LibUtils
