/*
 * Applies per-letter changes driven by the onSubmit section of an attachment's XML, using the
 * letter's own PDF for condition tests and text scans. One processor changes the letter's class,
 * colour, sending user, output or status when scanned page text matches an element's contains
 * value. The other appends named PDF files to the letter as attachments, either as backgrounds or
 * as extra sheets and inserts. Both open the PDF reader once and close it in the finally block. If
 * anything changed and testing mode is off, each opens the database, optionally reselects the
 * output, and saves the letter. All errors are logged and OnSubmit returns 0.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

using iTextSharp;
using iTextSharp.text.pdf;

namespace Raldator.LibUtils
{
	#region class FenveviaXmlChangeOptionsAttachmentProcessor

	/// <summary>
	/// Each onSubmit child element names which letter setting it targets, and its inner text is the
	/// new value.
	/// </summary>
	public class FenveviaXmlChangeOptionsAttachmentProcessor : FenveviaXmlAttachmentProcessor
	{
		public const string XML_LETTERCLASS = "letterClass";
		public const string XML_LETTERCOLOUR = "letterColour";
		public const string XML_LETTERPLEX = "letterPlex";
		public const string XML_LETTERUSER = "letterUser";
		public const string XML_LETTEROUTPUT = "letterOutput";
		public const string XML_LETTERSTATUS = "letterStatus";
		public const string XML_REJECTIONCODE = "rejectionCode";


		public FenveviaXmlChangeOptionsAttachmentProcessor(FenveviaLetterInfo _liParent, bool _bTesting = false)
			: base(_liParent)
		{
			// In testing mode nothing is saved, and the *Modified flags record which settings the
			// XML carried a recognised value for.
			TestingOnly = _bTesting;

			ClassModified = false;
			ColourModified = false;
			UserModified = false;
			OutputModified = false;
			StatusModified = false;
		}


		public bool ClassModified { get; protected set; }
		public bool ColourModified { get; protected set; }
		public bool UserModified { get; protected set; }
		public bool OutputModified { get; protected set; }
		public bool StatusModified { get; protected set; }

		public override int OnSubmit(XmlNode _xAttachment)
		{
			FenveviaTracer.Trace("()");
			int ret = 0;
			PdfReader pdfReader = null;

			bool bModified = false;


			try
			{
				// One reader serves every condition test and scan in the loop and is closed in the
				// finally block below.
				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(m_Parent.PdfFileName);
				XmlNode xmlOnSubmit = _xAttachment.SelectSingleNode("onSubmit");
				if (xmlOnSubmit != null)
				{
					XmlNodeList xmlSubmitElements = xmlOnSubmit.SelectNodes("*");
					foreach (XmlNode xmlElem in xmlSubmitElements)
					{
						// Elements whose condition nodes fail are skipped entirely.
						if (TestConditionNodes(xmlElem, pdfReader))
						{
							XmlElement xmlSubmitElem = (XmlElement)xmlElem;
							// Both values stay empty unless the element has a scan attribute, so
							// such an element never passes the match test below and is ignored.
							string sScannedValue = "";
							string sContainsValue = "";
							try
							{
								if (xmlSubmitElem.HasAttribute(XML_SCAN))
								{
									sScannedValue = ScanAndExtractElementText(xmlSubmitElem, pdfReader);
									sContainsValue = xmlSubmitElem.GetAttribute(XML_CONTAINS);
								}


								// The element's inner text is applied only when the scanned text
								// matches the contains value.
								if (sScannedValue.NotEmpty() && sContainsValue.NotEmpty() && sScannedValue.WildcardHas(sContainsValue))
								{
									string sValue = (xmlElem.SafeInnerText());

									if (xmlElem.Name.Is(XML_LETTERCLASS))
									{
										// Each branch changes the letter only when the new value
										// differs from the current one, so repeating the current
										// class is not counted as a change.
										if (sValue.Is(XML_FIRST) && (!m_Parent.FirstClass))
										{
											m_Parent.FirstClass = true;
											bModified = true;
											FenveviaTracer.Trace("() - letter {0} class changed to first", m_Parent.ID);
										}
										else if (sValue.Is(XML_SECOND) && m_Parent.FirstClass)
										{
											m_Parent.FirstClass = false;
											bModified = true;
											FenveviaTracer.Trace("() - letter {0} class changed to second", m_Parent.ID);
										}
										// The flag is set for any recognised value, even when the
										// letter already had that class.
										if (TestingOnly)
										{
											if (sValue.IsOneOf(new string[] { XML_FIRST, XML_SECOND }))
												ClassModified = true;
										}
									}
									if (xmlElem.Name.Is(XML_LETTERCOLOUR))
									{
										if (sValue.Is(XML_COLOUR) && !m_Parent.Colour)
										{
											m_Parent.Colour = true;
											bModified = true;
											FenveviaTracer.Trace("() - letter {0} changed to colour", m_Parent.ID);
										}
										else if (sValue.Is(XML_MONO) && m_Parent.Colour)
										{
											m_Parent.Colour = false;
											bModified = true;
											FenveviaTracer.Trace("() - letter {0} changed to monochrome", m_Parent.ID);
										}

										if (TestingOnly)
										{
											if (sValue.IsOneOf(new string[] { XML_COLOUR, XML_MONO }))
												ColourModified = true;
										}
									}
									if (xmlElem.Name.Is(XML_LETTERUSER))
									{
										int iUser = sValue.jsParseInt();
										// Only a positive ID that differs from the current one is
										// applied; zero or negative values leave the letter
										// unchanged.
										if (iUser > 0 && iUser != m_Parent.SendingUserID)
										{
											m_Parent.SendingUserID = iUser;
											bModified = true;
											FenveviaTracer.Trace("() - letter {0} user changed to {1}", m_Parent.ID, iUser);
										}
										if (TestingOnly)
										{
											if (iUser > 0) UserModified = true;
										}
									}
									if (xmlElem.Name.Is(XML_LETTEROUTPUT))
									{
										int iOutput = sValue.jsParseInt();
										if (iOutput > 0 && iOutput != m_Parent.OutputID)
										{
											m_Parent.OutputID = iOutput;
											bModified = true;
											FenveviaTracer.Trace("() - letter {0} output changed to {1}", m_Parent.ID, iOutput);
										}
										if (TestingOnly)
										{
											if (iOutput > 0) OutputModified = true;
										}
									}
									if (xmlElem.Name.Is(XML_LETTERSTATUS))
									{
										// Starts from the current status so an unrecognised value
										// leaves it unchanged and records no change.
										DbaseUtils.LetterStatus eNewStatus = m_Parent.Status;
										if (sValue.Is(DbaseUtils.LetterStatus.Pending.ToString()))
											eNewStatus = DbaseUtils.LetterStatus.Pending;
										else if (sValue.Is(DbaseUtils.LetterStatus.Queued.ToString()))
											eNewStatus = DbaseUtils.LetterStatus.Queued;
										else if (sValue.Is(DbaseUtils.LetterStatus.Deleted.ToString()))
											eNewStatus = DbaseUtils.LetterStatus.Deleted;
										else if (sValue.Is(DbaseUtils.LetterStatus.Rejected.ToString()))
											eNewStatus = DbaseUtils.LetterStatus.Rejected;
										else if (sValue.Is(DbaseUtils.LetterStatus.OutputAssigned.ToString()))
											eNewStatus = DbaseUtils.LetterStatus.OutputAssigned;

										if (eNewStatus != m_Parent.Status)
										{

											m_Parent.Status = eNewStatus;
											// A rejection whose rejectionCode child does not parse
											// as an integer keeps this default, and the parse
											// failure is logged.
											DbaseUtils.LetterReturnCodes eRejectionCode = DbaseUtils.LetterReturnCodes.SubmitRejection;
											if (m_Parent.Status == DbaseUtils.LetterStatus.Rejected)
											{
												string rejectionCode = xmlElem.SafeInnerText(XML_REJECTIONCODE);
												try
												{
													eRejectionCode = (DbaseUtils.LetterReturnCodes)int.Parse(rejectionCode);
												}
												catch (Exception)
												{
													FenveviaTracer.Error("() - '{0}' is not a valid letter return code", rejectionCode);
												}

												m_Parent.ReturnCode = eRejectionCode;
											}

											FenveviaTracer.Trace("() - letter {0} status changed to {1} {2}", m_Parent.ID, eNewStatus, (m_Parent.Status == DbaseUtils.LetterStatus.Rejected) ? ("- " + eRejectionCode.ToString()) : "");
											bModified = true;
										}

										if (TestingOnly)
										{
											if (sValue.IsOneOf(new string[] { "pending", "queued", "deleted", "rejected", "outputassigned" }))
												StatusModified = true;
										}
									}
								}
							}
							catch (Exception we)
							{
								// A failure on one element is logged and the loop goes on with the
								// next element.
								FenveviaTracer.Error(we);
							}
						}
					}
				}

				if (!TestingOnly)
				{
					if (bModified)
					{
						FenveviaDatabase db = null;
						try
						{
							db = FenveviaDatabase.Open();
							// When reselect output is set, the output is recomputed from the
							// already-modified letter. This replaces any value set by a
							// letterOutput element.
							if (xmlOnSubmit.SafeInnerText(XML_RESELECTOUTPUT).IsTrue())
							{
								m_Parent.OutputID = db.GetAutoSelectedOutputID((FenveviaWebLetterInfo)m_Parent, 0);
								FenveviaTracer.Trace("() - Reselected OutputID='{0}'", m_Parent.OutputID);

							}
							// Save failures are logged, not rethrown, and the database is closed
							// in either case.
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
			// Always 0; failures only show up in the log.
			return ret;
		}

	}
	#endregion

	#region class FenveviaXmlAppendPdfAttachmentProcessor

	/// <summary>
	/// Appends the PDF files named by appendPdf elements to the letter's attachments. Each is
	/// either a background, or extra printed pages that may be fed as an insert.
	/// </summary>
	public class FenveviaXmlAppendPdfAttachmentProcessor : FenveviaXmlAttachmentProcessor
	{
		public const string XML_APPENDPDF = "appendPdf";
		public const string XML_PDFPATH = "pdfPath";
		public const string XML_USEASBACKGROUND = "useAsBackground";
		public const string XML_INSERTREF = "insertRef";


		public FenveviaXmlAppendPdfAttachmentProcessor(FenveviaLetterInfo _liParent, bool _bTesting = false)
			: base(_liParent)
		{
			TestingOnly = _bTesting;
		}

		public override int OnSubmit(XmlNode _xAttachment)
		{
			FenveviaTracer.Trace("()");
			int ret = 0;
			PdfReader pdfReader = null;

			bool bModified = false;


			try
			{
				pdfReader = Utils.CreatePdfReaderFromRandomAccessFileOrArray(m_Parent.PdfFileName);
				XmlNode xmlOnSubmit = _xAttachment.SelectSingleNode("onSubmit");
				if (xmlOnSubmit != null)
				{
					// The shared pdfPath value is the directory that every appendPdf file name is
					// combined with.
					string sPdfPath = xmlOnSubmit.SafeInnerText(XML_PDFPATH);

					// Only appendPdf children are handled here; other onSubmit children are
					// ignored.
					XmlNodeList xmlSubmitElements = xmlOnSubmit.SelectNodes(XML_APPENDPDF);
					foreach (XmlNode xmlElem in xmlSubmitElements)
					{
						if (TestConditionNodes(xmlElem, pdfReader))
						{
							XmlElement xmlSubmitElem = (XmlElement)xmlElem;

							try
							{
								string sAttachmentPdfFile = Path.Combine(sPdfPath, xmlElem.SafeInnerText());
								FenveviaAttachmentInfo attachment = new FenveviaAttachmentInfo(sAttachmentPdfFile, m_Parent.OrganisationID);
								FenveviaTracer.Trace("() - Attachment='{0}'", attachment.PdfFileName);
								// If loading throws, the attachment is not added and this element
								// does not mark the letter as modified.
								attachment.LoadFromPdfFile(false, null);
								m_Parent.Attachments.Add(attachment);

								if (xmlSubmitElem.GetAttribute(XML_USEASBACKGROUND).IsTrue())
								{
									attachment.UseAsBackground = true;
								}
								else
								{
									// Simplex uses one sheet per page, duplex uses half rounded
									// up. A 5-page file adds 5 sheets simplex or (5+1)/2 = 3
									// duplex. Background files add none.
									m_Parent.RequiredSheets += (m_Parent.Simplex ? attachment.Pages : ((attachment.Pages + 1) / 2));
									// Only non-background attachments can be printed as inserts.
									if (xmlSubmitElem.HasAttribute(XML_INSERTREF))
									{
										attachment.PrintAsInsert = true;
										attachment.InsertReference = xmlSubmitElem.GetAttribute(XML_INSERTREF);
									}
								}

								// The colour and first attributes can only switch these settings
								// on, never off.
								if (xmlSubmitElem.GetAttribute(XML_COLOUR).IsTrue())
								{
									m_Parent.Colour = true;
								}
								if (xmlSubmitElem.GetAttribute(XML_FIRST).IsTrue())
								{
									m_Parent.FirstClass = true;
								}

								if (TestingOnly && Progress!=null)
								{
									Progress.Add("File '{0}' appended {1}", attachment.PdfFileName, attachment.PrintAsInsert ? $"as InsertRef: '{attachment.InsertReference}'" : "");
								}

								// Any file appended without error marks the letter for saving.
								bModified = true;
							}
							catch (Exception ae)
							{
								FenveviaTracer.Error(ae);
							}

						}
					}

					if (!TestingOnly)
					{
						if (bModified)
						{
							FenveviaDatabase db = null;
							try
							{
								db = FenveviaDatabase.Open();
								// Reselection runs after the attachments and any colour or class
								// changes have been applied to the letter.
								if (xmlOnSubmit.SafeInnerText(XML_RESELECTOUTPUT).IsTrue())
								{
									m_Parent.OutputID = db.GetAutoSelectedOutputID((FenveviaWebLetterInfo)m_Parent, 0);
									FenveviaTracer.Trace("() - Reselected OutputID='{0}'", m_Parent.OutputID);

								}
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
