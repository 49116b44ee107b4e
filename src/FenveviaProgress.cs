/*
 * Collects timestamped message lines, each already wrapped for HTML, XML or plain text, in a list
 * guarded by a lock, and joins them into one document on request. Add and AddError append under
 * the lock, with AddError also counting errors. GetText wraps the joined lines in the matching
 * document envelope.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Raldator.LibUtils {
	public class FenveviaProgress {
		protected enum TextType {TEXT=0, HTML, XML};
		
		protected Object 	m_Lock     = new Object();
		protected List<string> 	m_lstProgress;
		protected TextType	m_TextType = TextType.HTML;
		protected bool		m_bTimeStamp;
		
		// ----------------------------------------------------------------
	  public FenveviaProgress(string _sFormat="html", bool _bTimeStamp = true) {
			// ----------------------------------------------------------------
		  m_lstProgress = new List<string>();
		  Errors = 0;
		  m_bTimeStamp = _bTimeStamp;

		  // "xml" and "html" select those formats; any other value gives plain text.
		  m_TextType    = (_sFormat.Is("xml")?TextType.XML:_sFormat.Is("html")?TextType.HTML:TextType.TEXT);
		}
		public int Errors {get; protected set;}
		/// <summary>
		/// Counts every stored line, errors included.
		/// </summary>
		public int Events {get {return m_lstProgress.Count;}}
		
		// ----------------------------------------------------------------
		public void Add(string _sFormat, params object[] _aValues) {
		// ----------------------------------------------------------------
		  try {
			  Monitor.Enter(m_Lock);
			  
              string sAdd = (m_TextType == TextType.XML?"<trace>":m_TextType == TextType.HTML?"<font color='darkgreen'>":"");
              if (m_bTimeStamp) {
                  sAdd += DateTime.Now.ToString("HH:mm:ss") + "  ";
              }
              // The format is applied only when values are passed, so a message with literal
              // braces and no values is stored as is. In HTML, Add("Done {0}", 3) at 14:05:09
              // stores <font color='darkgreen'>14:05:09  Done 3</font><br />, and a format error
              // drops the line without throwing.
              sAdd += _aValues.Length > 0 ? string.Format(_sFormat, _aValues) : _sFormat;
              sAdd += (m_TextType == TextType.XML?"</trace>\r\n":m_TextType == TextType.HTML?"</font><br />":"\r\n");

              m_lstProgress.Add(sAdd);
		  }
		  catch {}
		  finally {
			  Monitor.Exit(m_Lock);
		  }
		}
		// ----------------------------------------------------------------
		public void AddError(string _sFormat, params object[] _aValues) {
		// ----------------------------------------------------------------
		  try {
			  Monitor.Enter(m_Lock);

              string sAdd = (m_TextType == TextType.XML?"<error>":m_TextType == TextType.HTML?"<p><font color='red'>":"ERROR: ");
              if (m_bTimeStamp) {
                  sAdd += DateTime.Now.ToString("HH:mm:ss") + "  ";
              }
              sAdd += _aValues.Length > 0 ? string.Format(_sFormat, _aValues) : _sFormat;
              sAdd += (m_TextType == TextType.XML?"</error>\r\n":m_TextType == TextType.HTML?"</font></p>":"\r\n");

              m_lstProgress.Add(sAdd);
		      // Counts only AddError calls, so it can be lower than Events.
		      Errors++;
		  }
		  catch {}
		  finally {
			  Monitor.Exit(m_Lock);
		  }
		}
		
		// ----------------------------------------------------------------
		public string GetText() {
		// ----------------------------------------------------------------
		  string sReturn = "";
		  try {
			  Monitor.Enter(m_Lock);

              sReturn = (m_TextType == TextType.XML?"<?xml version='1.0' encoding='utf-8'?>\r\n<progress>":m_TextType == TextType.HTML?"<html>":"");
  			  // Each line carries its own separator, so the lines are joined with nothing in
  			  // between.
  			  sReturn += string.Join("", m_lstProgress.ToArray());
              sReturn += (m_TextType == TextType.XML?"</progress>":m_TextType == TextType.HTML?"</html>":"");
		  }
		  catch {}
		  finally {
			  Monitor.Exit(m_Lock);
		  }
		  return sReturn;
		}
	}
}
