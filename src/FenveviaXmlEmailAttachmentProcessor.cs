/*
 * Collects email and SMS details for a letter on submit and sends them on release. OnSubmit scans
 * each onSubmit element's text from the PDF, joining recipients with semicolons and text pieces
 * with spaces. It merges the non-empty values into the key/value data already serialised in the
 * letter's RecipientEmailAddress and saves the letter. OnRelease reads that serialised data back
 * and sends an email, an SMS, or both, depending on which child nodes onRelease contains. The XML
 * element names double as the dictionary keys that link the two methods.
 */
using System;
using System.IO;
using System.Xml;
using System.Net.Mail;
using System.Diagnostics;
using System.Collections.Generic;

using iTextSharp;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils
{
	#region class FenveviaXmlEmailAttachmentProcessor

	public class FenveviaXmlEmailAttachmentProcessor : FenveviaXmlAttachmentProcessor
	{
		public const string XML_SENDEMAIL = "sendEmail";
		public const string XML_SENDSMSEMAIL = "sendSmsEmail";
		public const string XML_EMAILSUBJECT = "emailSubject";
		public const string XML_EMAILTO = "emailTo";
		public const string XML_EMAILCC = "emailCc";
		public const string XML_EMAILFROM = "emailFrom";
		public const string XML_EMAILBODY = "emailBody";
        public const string XML_EMAILATTACHNAME = "emailAttachmentName";
		public const string XML_EMAILSMSTO = "emailSmsTo";
		public const string XML_EMAILSMSBODY = "emailSmsBody";
        public const string XML_NHSSECUREEMAIL = "useNHSSecureEmail";


		public FenveviaXmlEmailAttachmentProcessor(FenveviaLetterInfo _liParent, bool _bTesting = false)
			: base(_liParent)
		{
			TestingOnly = _bTesting;
		}

		public string ServerID { get; set; }

		/// <summary>
		/// These are filled only in testing mode, so the scanned values can be inspected without
		/// saving anything.
		/// </summary>
		public string Subject { get; protected set; }
		public string To { get; protected set; }
		public string Cc { get; protected set; }
		public string Body { get; protected set; }


		public override int OnSubmit(XmlNode _xAttachment)
		{
			FenveviaTracer.Trace("()");
			int ret = 0;
			PdfReader pdfReader = null;
			bool bSaveEmailData = false;

            string sTo = "";
			string sCc = "";
			string sSubject = "";
			string sBody = "";
            string sAttachName = "";
			string sSMSTo = "";
			string sSMSBody = "";
            string sUseNHSSecureEmail = "";
            string sEmailFrom = "";

			try
			{
				XmlNode xmlOnSubmit = _xAttachment.SelectSingleNode("onSubmit");
				if (xmlOnSubmit != null)
				{
					// The reader is opened only when an onSubmit node exists.
					pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(m_Parent.PdfFileName, true);
					XmlNodeList xmlSubmitElements = xmlOnSubmit.SelectNodes("*");

					foreach (XmlNode xmlElem in xmlSubmitElements)
					{
						if (TestConditionNodes(xmlElem, pdfReader))
						{
							XmlElement xmlSubmitElem = (XmlElement)xmlElem;
							// Every passing element is scanned, even one whose name matches none
							// of the branches below.
							String sValue = ScanAndExtractElementText(xmlSubmitElem, pdfReader);

							if (xmlSubmitElem.Name.Is(XML_EMAILTO))
							{
								// Repeated emailTo elements accumulate: "a@x" and "b@y" give
								// "a@x;b@y;" before the trim below.
								sTo += sValue + ";";
							}
							else if (xmlSubmitElem.Name.Is(XML_EMAILSMSTO))
							{
								sSMSTo += sValue + ";";
							}
							else if (xmlSubmitElem.Name.Is(XML_EMAILCC))
							{
								sCc += sValue + ";";
							}
							else if (xmlSubmitElem.Name.Is(XML_EMAILSUBJECT))
							{
								// Subject, body, SMS body and attachment-name pieces each get a
								// trailing space, so several elements join into one text.
								sSubject += sValue + " ";
							}
							else if (xmlSubmitElem.Name.Is(XML_EMAILBODY))
							{
								sBody += sValue + " ";
							}
							else if (xmlSubmitElem.Name.Is(XML_EMAILSMSBODY))
							{
								sSMSBody += sValue + " ";
							}
                            else if (xmlSubmitElem.Name.Is(XML_EMAILATTACHNAME))
                            {
                                sAttachName += sValue + " ";
                            }
                            else if (xmlSubmitElem.Name.Is(XML_NHSSECUREEMAIL))
                            {
                                // The secure-email flag and the sender keep only the last matching
                                // element's value.
                                sUseNHSSecureEmail = sValue;
                            }
                            else if (xmlSubmitElem.Name.Is(XML_EMAILFROM))
                            {
                                sEmailFrom = sValue;
                            }
						}
					}

				}
				// Strips the trailing separators from the To list only; the Cc and SMS lists keep
				// theirs.
				sTo = sTo.TrimEnd(';');
				sTo = sTo.TrimEnd(';');
				sTo = sTo.TrimEnd(';');

				if (TestingOnly)
				{
					Subject = sSubject;
					To = sTo;
					Cc = sCc;
					Body = sBody;
				}
				else
				{
					// save the new stuff as per the connote delimitted string...
					Dictionary<string, string> dEmailInfo = new Dictionary<string, string>();
					// Existing data is loaded first, so keys not found in this pass keep their
					// stored values while found ones replace them.
					dEmailInfo.SimpleDeserialise(m_Parent.RecipientEmailAddress);
					if (sTo.NotEmpty())
					{
						dEmailInfo[XML_EMAILTO] = sTo;
						bSaveEmailData = true;
					}
					if (sSMSTo.NotEmpty())
					{
						dEmailInfo[XML_EMAILSMSTO] = sSMSTo;
						bSaveEmailData = true;
					}
					if (sCc.NotEmpty())
					{
						dEmailInfo[XML_EMAILCC] = sCc;
						bSaveEmailData = true;
					}
					if (sSubject.NotEmpty())
					{
						dEmailInfo[XML_EMAILSUBJECT] = sSubject;
						bSaveEmailData = true;
					}
					if (sBody.NotEmpty())
					{
						dEmailInfo[XML_EMAILBODY] = sBody;
						bSaveEmailData = true;
					}
					if (sSMSBody.NotEmpty())
					{
						dEmailInfo[XML_EMAILSMSBODY] = sSMSBody;
						bSaveEmailData = true;
					}
                    if (sAttachName.NotEmpty())
                    {
                        dEmailInfo[XML_EMAILATTACHNAME] = sAttachName;
                        bSaveEmailData = true;
                    }
                    if (sUseNHSSecureEmail.NotEmpty())
                    {
                        dEmailInfo[XML_NHSSECUREEMAIL] = sUseNHSSecureEmail;
                        bSaveEmailData = true;
                    }
                    if (sEmailFrom.NotEmpty())
                    {
                        dEmailInfo[XML_EMAILFROM] = sEmailFrom;
                        bSaveEmailData = true;
                    }

					// The letter is saved only if at least one value was found.
					if (bSaveEmailData)
					{
						m_Parent.RecipientEmailAddress = dEmailInfo.SimpleSerialise();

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

		public override int OnRelease(XmlNode _xAttachment)
		{
			FenveviaTracer.Trace("()");
			int ret = 0;

			try
			{
				XmlNode xmlOnRelease = _xAttachment.SelectSingleNode("onRelease");
				if (xmlOnRelease != null)
				{
					string sTo = "";
					string sCc = "";
					string sSubject = "";
					string sBody = "";
					string sSMSTo = "";
					string sSMSBody = "";
					Dictionary<string, string> dEmailInfo = new Dictionary<string, string>();

					dEmailInfo.SimpleDeserialise(m_Parent.RecipientEmailAddress);

					// An email is sent only when a sendEmail child exists and the stored To list
					// contains an '@'.
					if (xmlOnRelease.SelectSingleNode(XML_SENDEMAIL) != null)
					{
						dEmailInfo.TryGetValue(XML_EMAILTO, out sTo);
						if (sTo.NotEmpty() && sTo.Has('@'))
						{
							dEmailInfo.TryGetValue(XML_EMAILCC, out sCc);
							dEmailInfo.TryGetValue(XML_EMAILSUBJECT, out sSubject);
							dEmailInfo.TryGetValue(XML_EMAILBODY, out sBody);

                            String sUseNHSSecureEmail = "";
                            dEmailInfo.TryGetValue(XML_NHSSECUREEMAIL, out sUseNHSSecureEmail);

                            // The secure-email flag stored at submit time chooses the sender type.
                            EmailSender emailSender = EmailSender.Create(sUseNHSSecureEmail.IsTrue() ? EmailSenderType.NhsSecure : EmailSenderType.Standard);
                            emailSender.Send(sTo, sCc, sSubject, sBody, (Attachment[])null);
						}
						else
						{
							FenveviaTracer.Trace("() - no valid 'To:' email address was found in the letter data. {0}", m_Parent.RecipientEmailAddress);
						}
					}

					// The SMS step runs independently of the email step. It passes sSubject, which
					// is filled from stored data only inside the email branch above and is
					// otherwise empty.
					if (xmlOnRelease.SelectSingleNode(XML_SENDSMSEMAIL) != null)
					{
						dEmailInfo.TryGetValue(XML_EMAILSMSTO, out sSMSTo);
						if (sSMSTo.NotEmpty())
						{
							dEmailInfo.TryGetValue(XML_EMAILSMSBODY, out sSMSBody);

							SmsEmailSender emailSender = new SmsEmailSender();
							emailSender.Send(sSMSTo, sSubject, sSMSBody);
						}
						else
						{
							FenveviaTracer.Trace("() - no valid 'SmsTo:' mobile number was found in the letter data. {0}", m_Parent.RecipientEmailAddress);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Send failures are logged and the method still returns 0.
				FenveviaTracer.Error(e);
			}

			FenveviaTracer.Trace("() - returns {0}", ret);
			return ret;
		}


		/// <summary>
		/// Scans the element's text and, when it is non-empty, writes it into the element and
		/// removes the scan attribute. The element then holds the plain value. Returns the
		/// element's text in either case.
		/// </summary>
		protected string ScanAndReplaceElementText(XmlElement _xElem, PdfReader _pdfReader, int _Page = 1)
		{
			string sValue = ScanAndExtractElementText(_xElem, _pdfReader, _Page);
			if (sValue.NotEmpty())
			{
				_xElem.InnerText = sValue;
				_xElem.RemoveAttribute(XML_SCAN);
			}
			return _xElem.SafeInnerText();
		}
	}
	#endregion


}
