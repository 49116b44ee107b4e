/*
 * Builds and sends mail messages through System.Net.Mail, using SMTP settings taken from the
 * static FenveviaEmailInfo.EmailSets cache. Create picks one of three sender classes from a type
 * value or from bits of an organisation flag word. Each class copies a different entry of the
 * cache: the plain sender copies index 0, the SMS sender index 1 and the NHS secure sender index
 * 2. The short Send overloads all funnel into the five-argument Send, which parses recipient
 * lists, attaches files, chooses IIS pickup or a direct SMTP host, sends and disposes the message.
 * The SMS and NHS senders override parts of that path to rewrite addresses or to add credentials
 * and SSL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Mail;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Raldator.LibUtils;

namespace Raldator.LibUtils
{
    public class EmailSender
    {
        public FenveviaEmailInfo EmailInfo = null;

        /// <summary>
        /// Loads the shared cache only when it has never been filled and this is the server
        /// assembly, then copies its first set; if the cache is still null or empty, EmailInfo
        /// stays null and Send will fail on EmailInfo.From.
        /// </summary>
        public EmailSender()
        {
            if (FenveviaEmailInfo.EmailSets == null)
            {
                if (Utils.CurrentAssemblyIsServer)
                {
                    FenveviaEmailInfo.LoadFromDbase();
                }
            }
            if (FenveviaEmailInfo.EmailSets != null && FenveviaEmailInfo.EmailSets.Length > 0)
            {
                this.EmailInfo = FenveviaEmailInfo.EmailSets[0].DeepCopy();
            }
        }

        /// <summary>
        /// Convenience overload that derives the sender type from an organisation flag word and
        /// then defers to the type-based Create.
        /// </summary>
        public static EmailSender Create(int _OrgFlags)
        {
            return EmailSender.Create(EmailSender.GetTypeFromOrganisationFlags(_OrgFlags));
        }
        /// <summary>
        /// Any type value other than Sms or NhsSecure, including one that matches no enum member,
        /// gives the plain EmailSender.
        /// </summary>
        public static EmailSender Create(EmailSenderType _type)
        {
            if (_type == EmailSenderType.Sms)
            {
                return new SmsEmailSender();
            }
            if (_type == EmailSenderType.NhsSecure)
            {
                return new NHSSecureEmailSender();
            }
            return new EmailSender();
        }

        /// <summary>
        /// Reads bits 16 and 17 of the flags as the sender type, for example 0x00020000 &gt;&gt; 16
        /// = 2, and 2 &amp; 3 = 2, giving the enum member whose value is 2; higher bits are masked
        /// off.
        /// </summary>
        public static EmailSenderType GetTypeFromOrganisationFlags(int _OrgFlags)
        {
            return (EmailSenderType)((_OrgFlags >> 16) & 0x0003);
        }

        /// <summary>
        /// Goes through the virtual five-argument Send with no CC and no attachments;
        /// SmsEmailSender overrides this overload, so TrySend on an SMS sender takes the SMS path.
        /// </summary>
        public virtual void Send(string strTo, string strSubject, string strBody)
        {
            Send(strTo, "", strSubject, strBody, null);
        }
        /// <summary>
        /// Each path is opened as an Attachment with a generic binary content type; an empty array
        /// sends with no attachments, and the array itself must not be null.
        /// </summary>
        public virtual void Send(string strTo, string strSubject, string strBody, string[] asAttachment)
        {
            if (asAttachment.Length == 0)
            {
                Send(strTo, "", strSubject, strBody, null);
                return;
            }

            System.Collections.Generic.List<Attachment> attachments = new System.Collections.Generic.List<Attachment>();
            foreach (string attachment in asAttachment)
            {
                attachments.Add(new Attachment(attachment, "application/octet-stream"));
            }
            Send(strTo, "", strSubject, strBody, attachments.ToArray());
        }

        public virtual void Send(string _strTo, string _strCC, string _strSubject, string _strBody, Attachment[] _aAttch)
        {
            // Only the first part of the body goes into the trace, which keeps long bodies out of
            // the log.
            FenveviaTracer.Trace("(strTo={0}, strCC={1}, strSubject={2}, strBody={3}", _strTo, _strCC, _strSubject, _strBody.Left(20) + "...");

            MailMessage mail = new MailMessage();
            try
            {
                mail.From = new MailAddress(this.EmailInfo.From);
                if (_strTo.NotEmpty())
                {
                    string[] astrTo = _strTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strTo in astrTo)
                    {
                        mail.To.Add(new MailAddress(strTo.Trim()));
                    }
                }
                if (_strCC.NotEmpty())
                {
                    string[] astrTo = _strCC.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strTo in astrTo)
                    {
                        mail.CC.Add(new MailAddress(strTo.Trim()));
                    }
                }

                // The body is sent as HTML only when it begins with "<html"; otherwise it is sent
                // as plain text.
                mail.IsBodyHtml = _strBody.Begins("<html");
                mail.Subject = _strSubject;
                mail.Body = _strBody;
                string strAttachments = "";
                if (_aAttch != null)
                {
                    foreach (Attachment attch in _aAttch)
                    {
                        mail.Attachments.Add(attch);
                        strAttachments += attch.Name + ';';
                    }
                }

                // With no recipient at all, nothing is sent and the method returns quietly after
                // the message is disposed.
                if (mail.To.Count > 0 || mail.CC.Count > 0 || mail.Bcc.Count > 0)
                {
                    SmtpClient smtp = new SmtpClient();
                    // In pickup mode the message is handed to the local IIS pickup directory, so
                    // Server and Port are not used.
                    if (this.EmailInfo.SendViaIIS)
                    {
                        smtp.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                    }
                    else
                    {
                        smtp.Host = this.EmailInfo.Server;
                        // A stored port of 0 keeps the SmtpClient default port.
                        if (this.EmailInfo.Port != 0) 
                        {
                            smtp.Port = this.EmailInfo.Port;
                        }
                    }
                    FenveviaTracer.Trace("(from={0}, server={1}, attach={2}", mail.From, smtp.Host, strAttachments);
                    smtp.Send(mail);
                    if (mail.Attachments != null)
                    {
                        mail.Attachments.Dispose();
                    }
                }
            }
            finally
            {
                if (mail != null) { mail.Dispose(); mail = null; }
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Catches and logs any failure at Info level instead of throwing, so a failed mail never
        /// reaches the caller.
        /// </summary>
        public void TrySend(string strTo, string strSubject, string strBody)
        {
            try
            {
                Send(strTo, strSubject, strBody);
            }
            catch (Exception ex)
            {
                FenveviaTracer.Info(ex.Message);
            }
        }
    }

    /// <summary>
    /// Sends text messages as mail to number@Domain addresses, using the second cached set and its
    /// serialised SMS fields.
    /// </summary>
    public class SmsEmailSender : EmailSender
    {
        public string Domain = "";
        public string Subject = "";

        /// <summary>
        /// Indexes EmailSets[1] directly, so the cache must hold at least two sets. TryGetValue
        /// leaves Subject or Domain null when the "sender" or "domain" key is missing.
        /// </summary>
        public SmsEmailSender()
        {
            if (FenveviaEmailInfo.EmailSets == null)
            {
                if (Utils.CurrentAssemblyIsServer)
                {
                    FenveviaEmailInfo.LoadFromDbase();
                }
            }

            this.EmailInfo = FenveviaEmailInfo.EmailSets[1].DeepCopy();
            System.Collections.Generic.Dictionary<string, string> dictFields = new System.Collections.Generic.Dictionary<string,string>();
            dictFields.SimpleDeserialise(this.EmailInfo.m_sSmsFields);
            dictFields.TryGetValue("sender", out this.Subject);
            dictFields.TryGetValue("domain", out this.Domain);
        }
        /// <summary>
        /// The caller's subject is ignored and the configured sender name is used instead. Only
        /// this overload maps numbers to addresses, because the overload with an attachment array
        /// goes to the base five-argument Send unchanged.
        /// </summary>
        public override void Send(string _strTo, string _strSubject, string _strBody)
        {
            _strBody = PdfPrintUtils.CleanExtractedString(_strBody, false);
            string[] arrayNumbers = _strTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            _strTo = "";
            foreach (string n in arrayNumbers)
            {
                _strTo += n + "@" + this.Domain + ";";
            }
            _strTo = _strTo.TrimEnd(new char[] { ';' });
            base.Send(_strTo, "", this.Subject, _strBody, null);
        }
    }

    /// <summary>
    /// Sends through an authenticated, SSL-enabled SMTP server configured in the third cached set.
    /// </summary>
    public class NHSSecureEmailSender : EmailSender
    {
        public NHSSecureEmailSender()
        {
            // Needs the cache already loaded with at least three sets, and refuses to construct
            // without a user name and password.
            this.EmailInfo = FenveviaEmailInfo.EmailSets[2].DeepCopy();
            if (EmailInfo.User.IsEmpty() || EmailInfo.Password.IsEmpty())
            {
                throw new Exception("A Username and password are required to use NHS secure Email");
            }
        }
        /// <summary>
        /// Follows the same steps as the base Send, except that in direct SMTP mode it adds
        /// credentials, SSL and, optionally, a subject marker.
        /// </summary>
        public override void Send(string _strTo, string _strCC, string _strSubject, string _strBody, Attachment[] _aAttch)
        {
            FenveviaTracer.Trace("(strTo={0}, strCC={1}, strSubject={2}, strBody={3}", _strTo, _strCC, _strSubject, _strBody.Left(20) + "...");
            MailMessage mail = new MailMessage();
            try
            {
                mail.From = new MailAddress(this.EmailInfo.From);
                if (_strTo.NotEmpty())
                {
                    string[] astrTo = _strTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strTo in astrTo)
                    {
                        mail.To.Add(new MailAddress(strTo.Trim()));
                    }
                }
                if (_strCC.NotEmpty())
                {
                    string[] astrTo = _strCC.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strTo in astrTo)
                    {
                        mail.CC.Add(new MailAddress(strTo.Trim()));
                    }
                }

                mail.IsBodyHtml = _strBody.Begins("<html");
                mail.Subject = _strSubject;
                mail.Body = _strBody;
                string strAttachments = "";
                if (_aAttch != null)
                {
                    foreach (Attachment attch in _aAttch)
                    {
                        mail.Attachments.Add(attch);
                        strAttachments += attch.Name + ';';
                    }
                }

                if (mail.To.Count > 0 || mail.CC.Count > 0 || mail.Bcc.Count > 0)
                {
                    SmtpClient smtp = new SmtpClient();
                    if (this.EmailInfo.Port != 0) smtp.Port = this.EmailInfo.Port;
                    if (this.EmailInfo.SendViaIIS)
                    {
                        smtp.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                    }
                    else
                    {
                        smtp.Host = this.EmailInfo.Server;
                        if (this.EmailInfo.Port != 0) smtp.Port = this.EmailInfo.Port;
                        smtp.Credentials = new NetworkCredential(this.EmailInfo.User, this.EmailInfo.Password);
                        smtp.EnableSsl = true;
                        // When this flag is set, the subject gets a "[SECURE] " prefix if any To
                        // address contains "@nhs.net". CC addresses are not checked, and the loop
                        // stops at the first match, so the prefix is added once.
                        if (this.EmailInfo.TrendSecure)
                        {
                            foreach (MailAddress ma in mail.To)
                            {
                                if (ma.Address.Has("@nhs.net"))
                                {
                                    mail.Subject = "[SECURE] " + _strSubject;
                                    break;
                                }
                            }
                        }
                    }
                    FenveviaTracer.Trace("(from={0}, server={1}, attach={2}", mail.From, smtp.Host, strAttachments);
                    smtp.Send(mail);
                    if (mail.Attachments != null)
                    {
                        mail.Attachments.Dispose();
                    }
                }
            }
            finally
            {
                if (mail != null) { mail.Dispose(); mail = null; }
            }
            FenveviaTracer.Trace("() - return");
        }
    }
}
