/*
 * Fills the letter's numbered custom data fields from text scanned out of its PDF and stores them
 * in the database. Each onSubmit element whose conditions pass is scanned, and its 1-based field
 * attribute picks the slot. A later element for the same field overwrites an earlier one. Nothing
 * is written in testing mode or when every field is empty.
 */
using System;
using System.Xml;
using System.Diagnostics;

using iTextSharp;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils
{
	#region class FenveviaXmlCustomDataAttachmentProcessor

	public class FenveviaXmlCustomDataAttachmentProcessor : FenveviaXmlAttachmentProcessor
	{
		public const string XML_CUSTOMDATA = "customData";
		public const string XML_FIELD = "field";

		public FenveviaXmlCustomDataAttachmentProcessor(FenveviaLetterInfo _liParent, bool _bTesting = false)
			: base(_liParent)
		{
			TestingOnly = _bTesting;

			// Slots start as empty strings, so unset fields add nothing to the join test below.
			CustomDataFields = new string[DbaseUtils.MAX_CUSTOM_DATA_FIELDS];
			for (int i = 0; i < CustomDataFields.Length; i++)
			{
				CustomDataFields[i] = "";
			}
		}

		public string[] CustomDataFields { get; set; }

		public override int OnSubmit(XmlNode _xAttachment)
		{
			FenveviaTracer.Trace("()");
			int ret = 0;
			PdfReader pdfReader = null;

			try
			{
				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(m_Parent.PdfFileName);
				XmlNode xmlOnSubmit = _xAttachment.SelectSingleNode("onSubmit");
				if (xmlOnSubmit != null)
				{
					XmlNodeList xmlSubmitElements = xmlOnSubmit.SelectNodes("*");
					foreach (XmlNode xmlElem in xmlSubmitElements)
					{
						if (TestConditionNodes(xmlElem, pdfReader))
						{
							string sValue = ScanAndExtractElementText((XmlElement)xmlElem, pdfReader);
							int iFieldValue = -1;
							string sFieldValue = ((XmlElement)xmlElem).Attributes[XML_FIELD].Value;
							// Non-numeric field numbers, or numbers outside 1 to
							// MAX_CUSTOM_DATA_FIELDS, are ignored. field="3" writes index 2.
							if (int.TryParse(sFieldValue, out iFieldValue) &&
								iFieldValue >= 1 && iFieldValue <= DbaseUtils.MAX_CUSTOM_DATA_FIELDS)
							{
								CustomDataFields[iFieldValue - 1] = sValue;
							}

						}
					}
				}

				// Joining all slots gives a non-empty string only if at least one slot holds text.
				if (!TestingOnly && string.Join("", CustomDataFields).NotEmpty())
				{
					FenveviaDatabase db = null;
					try
					{
						db = FenveviaDatabase.Open();
						db.AddOrUpdateCustomData(CustomDataFields, m_Parent.ID);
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
