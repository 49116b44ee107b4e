using System;
using System.Net.Mail;
using iTextSharp;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils
{
	/// <summary>
	/// This class has no body - it's just an exception that can be thrown from within the xml handler
	/// callback to tell the process to roll back any extended transaction and to retry once more for
	/// the same letter.
	/// </summary>
	/// 
	public class FenveviaRetryXmlProcessingException : Exception
	{
		/// <summary>
		/// The text goes unchanged to the base Exception and is read back through its Message
		/// property.
		/// </summary>
		public FenveviaRetryXmlProcessingException(string _sMsg) : base(_sMsg)
		{
		}
	}
}
