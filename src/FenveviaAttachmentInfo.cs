using System;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using Raldator.LibUtils;

namespace Raldator.LibUtils
{
	/// <summary>
	/// Summary description for FenveviaAttachmentInfo.
	/// </summary>
    [Serializable]
	public class FenveviaAttachmentInfo : FenveviaLetterInfo
    {
        #region XML constants

        public const string XML_ATTACHMENTS = "fenveviaAttachments";
        public const string XML_ATTACHMENT = "fenveviaAttachment";
        public const string XML_TYPE = "type";
        public const string XML_ONPRESUBMIT = "onPreSubmit";
        public const string XML_ONSUBMIT = "onSubmit";
        public const string XML_ONRELEASE = "onRelease";
        public const string XML_TYPE_EMAIL = "email";
        public const string XML_TYPE_CUSTOMDATA = "customData";
        public const string XML_TYPE_COMBINER = "combiner";
        public const string XML_TYPE_CHANGEOPTIONS = "changeOptions";
        public const string XML_TYPE_APPENDPDF = "appendPdf";
        public const string XML_TYPE_EXTERNAL = "external";
        public const string XML_KEY = "key";

        #endregion

		/// <summary>
		/// Type defaults to PDF and becomes XML only for a non-empty name whose extension matches
		/// "xml".
		/// </summary>
		public FenveviaAttachmentInfo(string _sFileName, int _OrgID) : base(_sFileName, _OrgID)
		{
			// default type
			Type = DbaseUtils.LetterTypes.PDF;

			// if the file is xml set the type
			if (_sFileName.NotEmpty() && Path.GetExtension(_sFileName).Has("xml"))
			{ Type = DbaseUtils.LetterTypes.XML; }
		}

		// Creates Attachment info with known flags
		public FenveviaAttachmentInfo(string _sFileName, int _OrgID, int _flags) : this(_sFileName, _OrgID)
		{ m_Flags = _flags; }


        /// <summary>
        /// This is an alias, so assigning either name changes both.
        /// </summary>
        public string XmlFileName { get { return PdfFileName; } set { PdfFileName = value; } }
        public int IncludeOrder { get; set; }
        public FenveviaLetterInfo Parent { get; set; }
        public string InsertReference { get; set; }

        public int Feeder { get; set; }


        /// <summary>
        /// The reader must already be on a row with these columns. Every field is assigned before
        /// the existence check, so they stay set even when the method throws.
        /// </summary>
        public void LoadAttachmentFromReader(SqlDataReader _sqlReader, bool _bXmlOnly, bool _bIsTemplateAttachment, bool _bIgnoreErrorIfNotFound = false)
        {
            FenveviaTracer.Trace("(_bXmlOnly={0}, _bIsTemplateAttachment={1}, _bIgnoreErrorIfNotFound={2})", _bXmlOnly, _bIsTemplateAttachment, _bIgnoreErrorIfNotFound);

            PdfFileName = _sqlReader.SafeString("Filename");
            Type = (DbaseUtils.LetterTypes)_sqlReader.SafeInt("TypeID");
            IncludeOrder = _sqlReader.SafeInt("IncludeOrder");
            m_Flags = _sqlReader.SafeInt("AttachmentFlags");
            InsertReference = _sqlReader.SafeString("InsertRef");

            // PDF metrics are read only when the file exists, the type is PDF and the caller did
            // not ask for XML only.
            if (File.Exists(PdfFileName))
            {
                // Pdf types also have their metrics loaded
                if (Type == DbaseUtils.LetterTypes.PDF && !_bXmlOnly)
                { LoadFromPdfFile(false); }
            }
            else
            {
                // With the ignore flag set, a missing file leaves the object populated from the
                // row but without PDF metrics.
                if (!_bIgnoreErrorIfNotFound)
                {
                    FenveviaTracer.Error("() - Attachment file '{0}' does not exist", PdfFileName);
                    throw new FileNotFoundException("Attachment file does not exist", PdfFileName);
                }
            }
        }
		public void SaveAttachmentToDbase(Int64 _ID, FenveviaDatabase _dBase, bool _bIsTemplateAttachment = false)
		{
			FenveviaTracer.Trace("(_ID={0})", _ID);

            bool bSuccess = false;
            int nTries = 0;
            SqlCommand cmdInsert = null;
            while (!bSuccess && nTries < FenveviaDatabase.MAX_SQL_RETRIES)
            {
                try
                {
                    // A fresh command is built on each attempt, and the procedure name and ID
                    // parameter name both follow the template flag.
                    cmdInsert = new SqlCommand(_bIsTemplateAttachment ? @"dbo.AddOrUpdateTemplateInsert" : @"dbo.AddOrUpdateLetterInsert", _dBase.Connection);
                    cmdInsert.CommandType = CommandType.StoredProcedure;
                    cmdInsert.Parameters.AddParameter(_bIsTemplateAttachment ? "@TemplateID" : "@LetterID", SqlDbType.BigInt, _ID);
                    cmdInsert.Parameters.AddParameter("@TypeID", SqlDbType.Int, (int)Type);
                    cmdInsert.Parameters.AddParameter("@AttachmentFlags", SqlDbType.Int, m_Flags);
                    cmdInsert.Parameters.AddParameter("@IncludeOrder", SqlDbType.Int, IncludeOrder);
                    cmdInsert.Parameters.AddParameter("@Filename", SqlDbType.VarChar, PdfFileName);
                    cmdInsert.Parameters.AddParameter("@InsertRef", SqlDbType.VarChar, InsertReference);
                    FenveviaTracer.Trace(cmdInsert);
                    cmdInsert.ExecuteNonQuery();

                    bSuccess = true;
                }
                catch(SqlException x)
                {
                    // In this method nTries changes only inside WaitAndRetry, so the loop relies
                    // on it to end. Exceptions other than SqlException are not caught and leave
                    // the loop at once.
                    FenveviaDatabase.WaitAndRetry(x, ref nTries, cmdInsert.CommandText);
                }
            }
			FenveviaTracer.Trace("() - return");
		}

        #region Xml attachment processor handling

        // Checks each attachment for XML that has an attachmentProcessor and calls the OnPreSubmit stage
        public void OnPreSubmit()
        {
            FenveviaTracer.Trace("() [Type={0}]", Type);

            if (Type == DbaseUtils.LetterTypes.XML)
            {
                // load the XML file
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(XmlFileName);

                // Go through and note if any fail this stage as that determines if we delete the letter
                int nResult = CallProcessingStage(xDoc, XML_ONPRESUBMIT);

                // Parent must be set before this stage runs, because its file is deleted when any
                // processor reports a positive result.
                if (nResult > 0)
                {
                    FenveviaTracer.Trace("() - processing cancelled for letter {0}.  Deleting letter file", Parent.ToString());
                    // Probably don't want the letter to go ahead at this point, so delete the letter file?
                    File.Delete(Parent.PdfFileName);
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        public void OnSubmit()
        {
            FenveviaTracer.Trace("() [Type={0}]", Type);

            if (Type == DbaseUtils.LetterTypes.XML)
            {
                // load the XML file
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(XmlFileName);

                // Go through and note if any processor changed the xml
                int nResult = CallProcessingStage(xDoc, XML_ONSUBMIT);

                // user might change the xml options - neccessitating creating a local copy which should be used as letter attachment
                // but if there are multiple xml attachments it will only contain the changes made to one so will always be done.
                if (nResult > 0)
                {
                    // save the results to a local copy of the xml attachment
                    string sLocalXml = Utils.GetLocalTempFileName(".xml");
                    FenveviaTracer.Trace(@"() - XML attachment has changed, creating local copy '{0}' as letter attachment", sLocalXml);
                    xDoc.Save(sLocalXml);
                    // XmlFileName shares storage with PdfFileName, so from here on the attachment
                    // points at the temp copy rather than the original file.
                    XmlFileName = sLocalXml;
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        // Checks each attachment for XML that has an attachmentProcessor and calls the OnReleaseProcessing stage
        public void OnRelease()
        {
            FenveviaTracer.Trace("() [Type={0}]", Type);

            if (Type == DbaseUtils.LetterTypes.XML)
            {
                // load the XML file
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(XmlFileName);

                int nResult = CallProcessingStage(xDoc, XML_ONRELEASE);

                // once released, a local temporary copy of the xml attachment is no longer needed
                if (nResult == 0)
                {
                    // Only files recognised as local temp names are deleted, so an original
                    // attachment that was never copied stays in place.
                    if (Utils.IsLocalTempFileName(XmlFileName))
                    { File.Delete(XmlFileName); }
                }
                FenveviaTracer.Trace("() - return");
            }
        }

        // iterates attachment nodes and calls the processor function for each xml attachment

        private int CallProcessingStage(XmlDocument _xDoc, string _sStage)
        {
            FenveviaTracer.Trace(@"(_sStage={0}", _sStage);

            int nResult = 0;

            // The path is relative to the document, so the root element must be
            // fenveviaAttachments. Entries without a child element named after the stage are
            // skipped, so they never create a processor.
            XmlNodeList xNL = _xDoc.SelectNodes(@"fenveviaAttachments/fenveviaAttachment");

            foreach (XmlNode xN in xNL)
            {
                if (xN.HasChild(_sStage))
                {
                    FenveviaXmlAttachmentProcessor xAP = null;
                    // A type attribute that matches none of the known types also leaves xAP null.
                    string s = ((XmlElement)xN).GetAttribute(XML_TYPE);
                    if (s.Is(XML_TYPE_EMAIL)) { xAP = new FenveviaXmlEmailAttachmentProcessor(Parent, false); }
                    else if (s.Is(XML_TYPE_CUSTOMDATA)) { xAP = new FenveviaXmlCustomDataAttachmentProcessor(Parent, false); }
                    else if (s.Is(XML_TYPE_COMBINER)) { xAP = new FenveviaXmlCombinerAttachmentProcessor(Parent, false); }
                    else if (s.Is(XML_TYPE_CHANGEOPTIONS)) { xAP = new FenveviaXmlChangeOptionsAttachmentProcessor(Parent, false); }
                    else if (s.Is(XML_TYPE_APPENDPDF)) { xAP = new FenveviaXmlAppendPdfAttachmentProcessor(Parent, false); }
                    else if (s.Is(XML_TYPE_EXTERNAL))
                    {
                        try
                        {
                            // An external processor needs a non-empty key attribute. Without one,
                            // or if loading throws, xAP stays null and the entry is logged and
                            // skipped, so the other entries still run.
                            string sKey = ((XmlElement)xN).HasAttribute(XML_KEY) ? ((XmlElement)xN).Attributes[XML_KEY].Value : @"";
                            if (sKey.NotEmpty()) { xAP = FenveviaXmlAttachmentProcessor.LoadExternalXmlAttachmentProcessor(sKey, Parent); }
                        }
                        catch(Exception xe) { FenveviaTracer.Error(xe); }
                    }
                    if (xAP != null)
                    {
                        // Results are summed across every entry that handles the stage. Each
                        // caller gives the total its own meaning: above zero at pre-submit deletes
                        // the letter file, above zero at submit saves a local copy, and zero at
                        // release removes that copy.
                        if (_sStage.Is(XML_ONPRESUBMIT)) { nResult += xAP.OnPreSubmit(xN); }
                        else if (_sStage.Is(XML_ONSUBMIT)) { nResult += xAP.OnSubmit(xN); }
                        else if (_sStage.Is(XML_ONRELEASE)) { nResult += xAP.OnRelease(xN); }
                    }
                    else
                    { FenveviaTracer.Error(@"() - XAP was null , attachment processor was not created"); }
                }
            }        
            FenveviaTracer.Trace("() - returns {0}", nResult);
            return nResult;
        }
        #endregion
    }
}
