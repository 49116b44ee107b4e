/*
 * Adds writing to the CSV reader: fields are escaped and quoted as CSV needs, joined with commas
 * and written as CRLF-ended lines.
 */
using System;
using System.Linq;
using System.Data.Odbc;
using System.IO;
using System.Diagnostics;
using Raldator.LibUtils.Properties;

namespace Raldator.LibUtils
{
	// Class which enables read and write to CSV records
	public class FenveviaCsvFileWriter : FenveviaCsvFileReader
	{
		// variables
		protected StreamWriter m_stmWriter;

		// constructor
		public FenveviaCsvFileWriter(string _sFilename)
			: base(_sFilename)
		{
			FenveviaTracer.Trace("()");
		}

		// methods
		public void OpenWriter()
		{
			FenveviaTracer.Trace("()");
			// StreamWriter with a path creates the file or overwrites it, replacing any content it
			// had.
			m_stmWriter = new StreamWriter(FileName);
		}

		public void Close()
		{
			FenveviaTracer.Trace("()");
			if(m_stmReader != null) m_stmReader.Close();
			if(m_stmWriter != null) m_stmWriter.Close();
		}

		public void WriteWholeLine(System.IO.StreamWriter _stm, string _sLine, int _fields, string[] _sExtras)
		{
			_stm.Write(_sLine);
			if(_fields == 0) _fields++;
			// Extra values are appended as written, each after a comma, with no quoting.
			if(_sExtras != null)
			{
				foreach(string sExtra in _sExtras)
				{
					_stm.Write(","+sExtra);
				}
			}
			_stm.Write("\r\n");
		}


		public void WriteWholeLine(string[] _asFields)
		{
			// Escape quote(s) and quote fields containing commas
			for(int ix = 0; ix < _asFields.Length; ix++)
			{
				bool bQuote = false;
				// Embedded quotes are doubled and the field is then quoted, so He said "hi" is
				// written as "He said ""hi""".
				if(_asFields[ix].OccurencesOf('"') > 0)
				{
					_asFields[ix] = _asFields[ix].Replace(@"""", @"""""");
					bQuote = true;
				}
				if(bQuote || _asFields[ix].OccurencesOf(',') > 0 || _asFields[ix].IndexOfAny(new[] { '\r', '\n' }) >= 0)
				{
					_asFields[ix] = @"""" + _asFields[ix] + @"""";
				}
			}
            // The escaping above changes the caller's array in place before the fields are joined.
            WriteWholeLine(m_stmWriter, string.Join(",", _asFields), _asFields.Length, null);
		}
	}
}
