/*
 * Reads values out of letter PDFs using attributes on XML elements, and serves as the base class
 * for attachment processors. Subclasses override OnPreSubmit, OnSubmit and OnRelease.
 * FenveviaAttachmentInfo.CallProcessingStage adds up their returns for each stage, and this base
 * class returns 0, so on its own it triggers nothing there. ScanAndExtractElementText scans a
 * rectangle, then narrows the text through extract, leftOf, rightOf, numericOnly, requiredChars or
 * requiredLastChars, date and joinLines, in that order. TestConditionNodes reuses that routine to
 * gate on condition elements. External processors are created by reflection from a configured
 * assembly, which is cached per key in a static dictionary under a static lock.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Xml;

using Raldator.LibUtils;

using iTextSharp.text.pdf;


namespace Raldator.LibUtils
{
    // Base class which can be instantiated
    public class FenveviaXmlAttachmentProcessor
    {
        #region XML constants

        public const string XML_SCAN = "scan";
        public const string XML_EXTRACT = "extract";
        public const string XML_RIGHTOF = "rightOf";
        public const string XML_LEFTOF = "leftOf";
        public const string XML_NUMERICONLY = "numericOnly";
        public const string XML_REQUIREDCHARS = "requiredChars";
        public const string XML_REQUIREDLASTCHARS = "requiredLastChars";
        public const string XML_INCLUDEREF = "includeRef";
        public const string XML_SIMPLE = "simple";
        public const string XML_PAGE = "page";
        public const string XML_DATE = "date";
        public const string XML_JOINLINES = "joinLines";
        public const string XML_CONDITION = "condition";
        public const string XML_NAME = "name";
        public const string XML_CONTAINS = "contains";
        public const string XML_NOTCONTAINS = "notContains";
        public const string XML_FIRST = "first";
        public const string XML_SECOND = "second";
        public const string XML_COLOUR = "colour";
        public const string XML_MONO = "mono";
        public const string XML_RESELECTOUTPUT = "reselectOutput";

        #endregion

        #region Members

        protected FenveviaLetterInfo m_Parent;
        /// <summary>
        /// Month abbreviations that TryExtractValidDate uses to spot a date starting with a month
        /// name rather than a digit.
        /// </summary>
        protected static string[] m_asMon = new string[] { @"Jan", @"Feb", @"Mar", @"Apr", @"May", @"Jun", @"Jul", @"Aug", @"Sep", @"Oct", @"Nov", @"Dec" };
        /// <summary>
        /// Shared by all instances and keyed by configuration key, so each configured assembly is
        /// loaded from disk once per process and then reused; access is guarded by m_lock.
        /// </summary>
        protected static Dictionary<string, Assembly> m_dicXmlExternalAssemblies = new Dictionary<string, Assembly>();

        #endregion

        public bool TestingOnly;
        public FenveviaProgress Progress;

        /// <summary>
        /// Chooses which of the extract, leftOf or rightOf attributes SetScanAttributes writes;
        /// None writes none of them.
        /// </summary>
        public enum ExtractTextType { None=0, Extract, LeftOf, RightOf };

        /// <summary>
        /// Protected, so outside code gets instances through subclasses,
        /// LoadExternalXmlAttachmentProcessor, or the static ScanAndExtractElementText, which
        /// passes a null parent.
        /// </summary>
        protected FenveviaXmlAttachmentProcessor(FenveviaLetterInfo _liParent) { m_Parent = _liParent; }

        /// <summary>
        /// These are the stage hooks FenveviaAttachmentInfo calls for each attachment node that has
        /// a matching stage child. A positive pre-submit total makes that caller delete the parent
        /// letter file. A positive submit total makes it save the changed XML to a local copy. On
        /// release, only a zero total lets a local temporary copy be deleted.
        /// </summary>
        public virtual int OnPreSubmit(XmlNode _xAttachment) { return 0; }
        public virtual int OnSubmit(XmlNode _xAttachment) { return 0; }

        public virtual int OnRelease(XmlNode _xAttachment) { return 0; }

        #region external custom attachment processors

        /// <summary>
        /// Serialises reads and additions on the shared assembly cache, so two threads cannot both
        /// load the same key and Add it, which Dictionary.Add would reject.
        /// </summary>
        protected static Object m_lock = new Object();

        public static FenveviaXmlAttachmentProcessor LoadExternalXmlAttachmentProcessor(string sCfgKey, FenveviaLetterInfo _liParent, FenveviaConfigSettings _CFG = null)
        {
            Assembly asm = null;
            FenveviaXmlAttachmentProcessor xAP = null;

            lock(m_lock)
            {

                // The setting holds an assembly path and a class path separated by '!', which Left
                // and Right split apart. _CFG lets a caller supply its own settings; otherwise a
                // new FenveviaConfigSettings is read.
                string sSetting = _CFG != null ? _CFG[sCfgKey] : new FenveviaConfigSettings()[sCfgKey];
                string sAsmPath = sSetting.Left('!');            // filename
                string sClasspath = sSetting.Right('!');         // class path
                // reuse an assembly already loaded for this key
                if (!m_dicXmlExternalAssemblies.TryGetValue(sCfgKey, out asm))
                {
                    asm = Assembly.LoadFile(sAsmPath);
                    if (asm != null)
                    { m_dicXmlExternalAssemblies.Add(sCfgKey, asm); }
                }
                Type typ = asm.GetType(sClasspath);
                // The class must expose a public method named Create that takes the parent letter
                // info. Invoke with a null target calls it as a static method, and the result is
                // cast to this base type.
                MethodInfo mi = typ.GetMethod(@"Create");
                xAP = (FenveviaXmlAttachmentProcessor)mi.Invoke(null, new object[] { _liParent });
            }
            return xAP;
        }
        #endregion

        #region Common scanning functions

        protected string ScanElementText(XmlElement _xElem, PdfReader _pdfReader, int _Page)
        {
            string s = @"";
            // The scan attribute holds the rectangle as text, in the X,Y,Width,Height form that
            // SetScanAttributes writes; without it the result stays empty.
            string sScan = _xElem.GetAttribute(XML_SCAN);
             if (sScan.NotEmpty())
             {
                bool bSimple = _xElem.GetAttribute(XML_SIMPLE).IsTrue();
                int nScanPage = 0;
                // A page attribute overrides the caller's page, while a missing or unparsable
                // value leaves 0 and the caller's page stands. A page past the end falls back to
                // page 1, so asking for page 5 of a three-page letter scans page 1.
                int.TryParse(_xElem.GetAttribute(XML_PAGE), out nScanPage);
                if (nScanPage > 0) { _Page = nScanPage; }
                if (_Page > _pdfReader.NumberOfPages) { _Page = 1; }
                // Simple mode would be better as _pdfReader.GetPageContent(_Page), but trouble extracting from iText, which is currently needed for Postal Tracking Summary Report grid list
                s = PdfPrintUtils.ScanTextRectangle(_pdfReader, _Page, sScan.MakeRectangle(), bSimple);
                // The raw text is cleaned before any extract rule sees it.
                s = PdfPrintUtils.CleanExtractedString(s);
             }
            return s;
        }

        public string ScanAndExtractElementText(XmlElement _xElem, PdfReader _pdfReader, int _Page = 1)
        {
            string s = @"";
            if (_xElem != null)
            {
                try
                {
                    // An empty scan result, including the case of no scan attribute, goes to the
                    // else branch and returns the element's inner text as a default value.
                    s = ScanElementText(_xElem, _pdfReader, _Page);
                    if (s.NotEmpty())
                    {
                        // now post-process to remove any unwanted parts - first specific extract limits
                        // specific string to extract downstream
                        string sExtract = _xElem.GetAttribute(XML_EXTRACT);
                        if (sExtract.NotEmpty()) {
                            // The search ignores case. Unless an includeRef attribute is present,
                            // whatever its value, the marker itself is skipped: marker 'Ref:' in
                            // 'Ref: AB12' leaves ' AB12' before Left at the newline and Trim. A
                            // missing marker replaces the whole text with the element's inner
                            // text.
                            int n = s.IndexOf(sExtract, StringComparison.OrdinalIgnoreCase);
                            if (n >= 0)
                            {
                                if (!_xElem.HasAttribute(XML_INCLUDEREF)) { n += sExtract.Length; }
                                s = s.Substring(n);
                                s = s.Left('\n');
                                s = s.Trim();
                            }
                            else { s = _xElem.SafeInnerText(); }
                        }

                        // specific string to extract upstream
                        string sLeftOf = _xElem.GetAttribute(XML_LEFTOF);
                        if (sLeftOf.NotEmpty())
                        {
                            // Works on whatever extract left behind; a miss again falls back to
                            // the element's inner text, discarding the scanned value.
                            int n = s.IndexOf(sLeftOf, StringComparison.OrdinalIgnoreCase);
                            if (n >= 0)
                            {
                                s = s.Left( n);
                                s = s.Trim();
                            }
                            else { s = _xElem.SafeInnerText(); }
                        }

                        // Specific string to remove at start of line, if not found just use all characters but trim
                        string sRightOf = _xElem.GetAttribute(XML_RIGHTOF);
                        if (sRightOf.NotEmpty())
                        {
                            // Keeps what follows the first match, without the marker: rightOf
                            // 'No.' on 'Invoice No. 123' leaves ' 123', which Trim turns into
                            // '123'.
                            int n = s.IndexOf(sRightOf, StringComparison.OrdinalIgnoreCase);
                            if (n >= 0)
                            {
                                n += sRightOf.Length;
                                s = s.Substring(n);
                                s = s.Trim();
                            }
                            else { s = _xElem.SafeInnerText(); }
                        }

                        // post-proces the string extracted from the PDF, first NumericOnly if indicated, then RequiredChars
                        if (_xElem.GetAttribute(XML_NUMERICONLY).IsTrue())
                        {
                            string s2 = @"";
                            // char.IsNumber keeps any Unicode numeric character and drops spaces,
                            // dots and signs, so '12.50' becomes '1250'.
                            foreach(char c in s)
                            {
                                if (char.IsNumber(c)) { s2 += c; }
                            }
                            s = s2;
                        }

                        // now RequiredChars (first x)
                        if (_xElem.HasAttribute(XML_REQUIREDCHARS))
                        {
                            // requiredChars wins when both attributes exist. A zero, negative or
                            // unparsable count leaves the text unchanged. SetScanAttributes writes
                            // one attribute or the other according to the sign of its count.
                            int nRequiredChars = 0;
                            int.TryParse(_xElem.GetAttribute(XML_REQUIREDCHARS), out nRequiredChars);
                            if (nRequiredChars > 0) { s = s.Left( nRequiredChars); }
                        }
                        else if(_xElem.HasAttribute(XML_REQUIREDLASTCHARS))
                        {
                            int nRequiredLastChars = 0;
                            int.TryParse(_xElem.GetAttribute(XML_REQUIREDLASTCHARS), out nRequiredLastChars);
                            if (nRequiredLastChars > 0) { s = s.Right( nRequiredLastChars); }
                        }
                        if (_xElem.GetAttribute(XML_DATE).IsTrue())
                        {
                            // Runs after the length limits, so the date is searched for in the
                            // already shortened string.
                            s = TryExtractValidDate(s);
                        }
                        if (_xElem.GetAttribute(XML_JOINLINES).IsTrue())
                        {
                            // Newlines become spaces before runs of whitespace are reduced, which
                            // gives a single-line value.
                            s = s.Replace("\n", @" ");
                            s = s.ReduceWhitespace();
                        }
                    }
                    else
                    {
                        s = _xElem.SafeInnerText();
                    }
                }
                catch (Exception xe) { FenveviaTracer.Error(xe); }
            }
            // Any exception is logged and swallowed, and the text as it stood at the failure is
            // returned.
            return s;
        }

        // Static to apply to a stand alone PDF Reader
        public static string ScanAndExtractElementText(Rectangle _rcScan, bool _bSimple, string _sExtractText, ExtractTextType _ExtractType, 
                            bool _bNumericOnly, int _RequiredChars, bool _bDate, bool _bJoinLines,
                            PdfReader _pdfReader, int _Page = 1)
        {
            // Builds a throwaway element carrying the same attributes an XML definition would, so
            // the static path and the XML path share one extraction routine.
            XmlDocument xDoc = new XmlDocument();
            XmlElement xE = xDoc.CreateElement(@"temp");
            xDoc.AppendChild(xE);
            SetScanAttributes(ref xE, _rcScan, _bSimple, _sExtractText, _ExtractType, _bNumericOnly, _RequiredChars, _bDate, _bJoinLines, _Page);
            // A null parent is enough because the extraction path never reads m_Parent.
            FenveviaXmlAttachmentProcessor xAP = new FenveviaXmlAttachmentProcessor(null);
            return xAP.ScanAndExtractElementText(xE, _pdfReader, _Page);
        }

        public static void SetScanAttributes(ref XmlElement _XE, Rectangle _rcScan, bool _bSimple, string _sExtractText, ExtractTextType _ExtractType, 
                                bool _bNumericOnly, int _RequiredChars, bool _bDate, bool _bJoinLines, int _Page)
        {
            // Writes the rectangle as X,Y,Width,Height, the form ScanElementText reads back from
            // the scan attribute.
            _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_SCAN, string.Format(@"{0},{1},{2},{3}", 
                    _rcScan.X, _rcScan.Y, _rcScan.Width, _rcScan.Height));
            if (_bSimple) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_SIMPLE, @"true"); }
            if (_sExtractText.NotEmpty())
            {
                if (_ExtractType == ExtractTextType.Extract) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_EXTRACT, _sExtractText); }
                else if (_ExtractType == ExtractTextType.LeftOf) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_LEFTOF, _sExtractText); }
                else if (_ExtractType == ExtractTextType.RightOf) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_RIGHTOF, _sExtractText); }
            }
            if (_bNumericOnly) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_NUMERICONLY, @"true"); }
            // The sign of _RequiredChars chooses the end: 5 writes requiredChars=5, -3 writes
            // requiredLastChars=3, and 0 writes neither attribute.
            if (_RequiredChars > 0) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_REQUIREDCHARS, Math.Abs(_RequiredChars).ToString()); }
            else if(_RequiredChars < 0) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_REQUIREDLASTCHARS, Math.Abs(_RequiredChars).ToString()); }
            if (_bDate) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_DATE, @"true"); }
            // Page 1 is left implicit, because without a page attribute the caller's page is used,
            // and it defaults to 1.
            if (_Page > 1) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_PAGE, _Page.ToString()); }
            if (_bJoinLines) { _XE.SetAttribute(FenveviaXmlAttachmentProcessor.XML_JOINLINES, @"true"); }
        }

        public bool TestConditionNodes(XmlNode _xN, PdfReader _pdfReader, FenveviaLetterInfo _liParent=null)
        {
            // With no condition children, or only ones that lack a scan attribute, the result is
            // true.
            bool bPass = true;  // assume pass until a condition fails

            XmlNodeList xnl = _xN.SelectNodes(XML_CONDITION);
            foreach (XmlNode xn in xnl)
            {
                XmlElement xe = (XmlElement)xn;
                if (xe.HasAttribute(XML_SCAN))
                {
                    // Uses page 1 unless the condition sets its own page attribute.
                    string sContents = this.ScanAndExtractElementText(xe,  _pdfReader);
                    // An empty result lets the condition pass rather than fail.
                    if (sContents.NotEmpty())
                    {
                        string sContains = xe.GetAttribute(XML_CONTAINS);
                        string sNotContains = xe.GetAttribute(XML_NOTCONTAINS);
                        // Fails when a contains pattern is given and not matched, or when a
                        // notContains pattern is given and matched; WildcardHas does both tests,
                        // and the first failure ends the loop.
                        if ((sContains.NotEmpty() && !sContents.WildcardHas(sContains)) ||
                            (sNotContains.NotEmpty() && sContents.WildcardHas(sNotContains)))
                        {
                            bPass = false;
                            break;
                        }
                    }
                }
            }
            FenveviaTracer.Trace("() - returns {0}", bPass);
            return bPass;

        }


        #endregion
        #region date extraction and validation functions

        public string TryExtractValidDate(string _sInput)
        {
            string sOut = _sInput;
            try
            {
                DateTime dt = DateTime.MinValue;
                // Tries each position that starts with a digit or a month abbreviation; the first
                // candidate that parses to a year from 1901 to 2099 wins.
                for (int i = 0; i < sOut.Length; i++)
                {
                    if (char.IsDigit(sOut[i]) || sOut.Substring(i, 3).IsOneOf(m_asMon))
                    {
                        string s = sOut.Substring(i);

                        // remove newlines and any en upostfix
                        s = s.Replace("\n", " ");
                        // The ordinal suffixes st, nd, rd and th are blanked out, so the 'ugust'
                        // ending of the month name is masked first and restored afterwards to keep
                        // its 'st'.
                        s = s.Replace("ugust","uguXX");
                        s = s.Replace("st", " ").Replace("nd", " ").Replace("rd", " ").Replace("th", " ");
                        s = s.Replace("uguXX","ugust");

                        // Find 4-digit year
                        for (int x = 0; x < s.Length - 4; x++)
                        {
                            // Cuts the candidate just after the first four-character run that
                            // matches the pattern, dropping trailing text that would stop the
                            // parse.
                            if (s.Substring(x, 4).MatchesPattern("9999")) { s = s.Substring(0, x + 4);  break; }
                        }


                        dt = DateTime.MinValue;
                        // TryParse uses the current culture, so day and month order follow it; a
                        // failed parse leaves MinValue and the scan moves on to the next position.
                        DateTime.TryParse(s, out dt);
                        if (dt != DateTime.MinValue && dt.Year > 1900 && dt.Year < 2100)
                        {
                            // On success the cut-down candidate replaces the input; if nothing
                            // qualifies, or any exception occurs, the input comes back unchanged.
                            sOut = s;
                            break;
                        }
                    }
                }
            } catch { sOut = _sInput; }
            return sOut;
        }

        #endregion
    }
}
