/*
 * Builds a combine key for a letter from selected address parts and scanned field text, then
 * stores its Int64 hash on the letter. Each onSubmit element whose conditions pass appends its
 * piece in document order. The key is prefixed with the server ID and any positive organisation
 * ID, stripped of whitespace, lower-cased and hashed. A topmost element whose scanned text
 * contains its value marks the letter as combined topmost. The letter is saved unless in testing
 * mode.
 */
using System;
using System.Xml;
using System.Diagnostics;

using iTextSharp;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils
{
	#region class FenveviaXmlCombinerAttachmentProcessor

	public class FenveviaXmlCombinerAttachmentProcessor : FenveviaXmlAttachmentProcessor
	{
		public const string XML_COMBINEADDRESS = "combineAddress";
		public const string XML_COMBINERECIPIENT = "combineRecipient";
		public const string XML_COMBINESSC = "combineSSC";
		public const string XML_COMBINEDPS = "combineDPS";
		public const string XML_COMBINEFIELD = "combineField";
		public const string XML_TOPMOST = "topmost";


		public FenveviaXmlCombinerAttachmentProcessor(FenveviaLetterInfo _liParent, bool _bTesting = false)
			: base(_liParent)
		{
			// The configured server ID becomes part of the hashed key, so identical address data
			// under different server IDs gives different hashes.
			ServerID = new FenveviaConfigSettings()[FenveviaConfigSettings.SERVER_ID];
			TestingOnly = _bTesting;
		}

		public string ServerID { get; set; }

		public string HashString { get; protected set; }


		public override int OnSubmit(XmlNode _xAttachment)
		{
			FenveviaTracer.Trace("()");
			int ret = 0;
			PdfReader pdfReader = null;

			try
			{
				string sToBeHashed = "";
				bool modTopmost = false;
				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(m_Parent.PdfFileName);
				XmlNode xmlOnSubmit = _xAttachment.SelectSingleNode("onSubmit");
				if (xmlOnSubmit != null)
				{
					XmlNodeList xmlSubmitElements = xmlOnSubmit.SelectNodes("*");
					foreach (XmlNode xmlElem in xmlSubmitElements)
					{
						if (TestConditionNodes(xmlElem, pdfReader))
						{
							// Address-based elements add nothing, without error, when the letter
							// has no address.
							if (m_Parent.Address != null)
							{
								if (xmlElem.Name.Is(XML_COMBINEADDRESS))
								{
									sToBeHashed += PdfPrintUtils.CleanExtractedAddressString(m_Parent.Address.ToString(""));
								}
								else if (xmlElem.Name.Is(XML_COMBINERECIPIENT))
								{
									sToBeHashed += PdfPrintUtils.CleanExtractedAddressString(m_Parent.Address.Recipient);
								}
								else if (xmlElem.Name.Is(XML_COMBINESSC))
								{
									sToBeHashed += m_Parent.Address.SSC;
								}
								else if (xmlElem.Name.Is(XML_COMBINEDPS))
								{
									sToBeHashed += m_Parent.Address.DPS;
								}
							}
							if (xmlElem.Name.Is(XML_COMBINEFIELD))
							{
								string sValue = ScanAndExtractElementText((XmlElement)xmlElem, pdfReader);
								sToBeHashed += sValue;
							}
							if (xmlElem.Name.Is(XML_TOPMOST))
							{
								XmlElement xmlSubmitElem = (XmlElement)xmlElem;
								if (xmlSubmitElem.HasAttribute(XML_CONTAINS))
								{
									string contains = xmlSubmitElem.Attributes[XML_CONTAINS].Value;
									string value = ScanAndExtractElementText(xmlSubmitElem, pdfReader);
									if (value.NotEmpty() && contains.NotEmpty() && value.Has(contains))
									{
										modTopmost = true;
									}
								}
							}
						}
					}
				}


				// Set the LetterInfo.CombineHash value to an Int64 hash of the lower-cased string with
				// whitespace removed, to aid in the dbase lookup of combinable letters.  the underlying
				// field type is bigint.
				m_Parent.CombineHash = 0;
				// Reset before building, so a letter with no matching elements ends with hash 0
				// and an empty HashString.
				HashString = "";
				if (sToBeHashed.NotEmpty())
				{

					// Server "S1", organisation 42 and pieces "10 High St" and "AB" give "S14210
					// High StAB", which becomes "s14210highstab" after the next line. An
					// organisation ID of 0 or less adds nothing.
					sToBeHashed = ServerID + (m_Parent.OrganisationID > 0 ? $"{ m_Parent.OrganisationID }" : "") + sToBeHashed;
					sToBeHashed = sToBeHashed.RemoveWhitespace().ToLower();
					HashString = sToBeHashed;

					m_Parent.CombineHash = Utils.GetInt64Hash(sToBeHashed);
					FenveviaTracer.Trace("() - sToBeHashed='{0}', CombineHash={1}", sToBeHashed, m_Parent.CombineHash);

					// The topmost mark takes effect only when a non-empty key was built, since
					// this whole block is skipped otherwise.
					if (modTopmost)
					{
						m_Parent.CombinedTopmost = true;
					}

					// The letter is saved only when a key was built. In testing mode HashString
					// exposes the exact string that was hashed.
					if (!TestingOnly)
					{
						FenveviaDatabase db = null;
						try
						{
							db = FenveviaDatabase.Open();
							m_Parent.SaveToDbase(DbaseUtils.UserStatus.Administrator, db, false);
						}
						catch (Exception e)
						{
							FenveviaTracer.Error(e);
						}
						finally
						{
							FenveviaDatabase.Close(db);
						}
					}
				}
			}
			catch (Exception e)
			{
				FenveviaTracer.Error(e);
			}
			finally
			{
				if (pdfReader != null)
					pdfReader.Close();
			}

			FenveviaTracer.Trace("() - returns {0}", ret);
			return ret;
		}
	}
	#endregion

}
