/*
 * Adds static extension methods to strings, DateTime, int, SqlDataReader, session state, XML
 * nodes, directories and string dictionaries. Most helpers are short wrappers that swap a thrown
 * exception or a null/DBNull for a fixed default. Many of them build on the case-insensitive Is
 * and IsOneOf comparisons, including file-extension filtering, boolean parsing of text and list
 * lookup. The DateTime zero test and the reader's DateTime default agree on DateTime.MinValue.
 * SimpleSerialise and SimpleDeserialise share one delimiter scheme, so text from one is meant to
 * be read back by the other.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Data.SqlClient;
using System.Drawing;
using System.Web;
using System.Data;
using System.Web.SessionState;
using System.IO;

namespace Raldator.LibUtils
{
    #region Shorthand extensions which programmers seem to prefer.

    /// <summary>
    /// Stateless apart from the read-only-in-practice asTrueVals array, so every method can be
    /// called from any order of code paths without setup.
    /// </summary>
    public static class MyExtensions
    {
        #region Standard shorthand extensions for repeated common tests

        /// <summary>
        /// Text values that IsTrue, and so SafeBool, accept as true. Matching is case-insensitive,
        /// so "Yes" or "ON" also count; anything else, including null, is false.
        /// </summary>
        private static string[] asTrueVals = { "true", "yes", "y", "1", "on" };

        #endregion

        #region DirectoryInfo Extensions

        /// <summary>
        /// Empties the directory but keeps the directory itself. Each file and subdirectory is
        /// deleted on its own, and a failure on one (locked, read-only) is swallowed so the rest
        /// are still attempted.
        /// </summary>
        public static void Clearout(this DirectoryInfo _directory)
        {
            foreach (FileInfo file in _directory.GetFiles())
            {
                try { file.Delete(); }
                catch { /* nop */ }
            }

            foreach (DirectoryInfo subDirectory in _directory.GetDirectories())
            {
                // Passing true deletes the subdirectory with all its contents.
                try { subDirectory.Delete(true); }
                catch { /* nop */ }
                
            }
        }
        /// <summary>
        /// _sMatch is a GetFiles search pattern such as "*.tmp", matched in this directory only.
        /// Undeletable files are skipped silently.
        /// </summary>
        public static void DeleteFiles(this DirectoryInfo _directory, string _sMatch)
        {
            foreach (FileInfo file in _directory.GetFiles(_sMatch))
            {
                try { file.Delete(); }
                catch { /* nop */ }
            }
        }
        /// <summary>
        /// _asExt entries are compared against FileInfo.Extension, which includes the leading dot,
        /// so ".jpg" matches while "jpg" does not. Both name and extension compare
        /// case-insensitively.
        /// </summary>
        public static FileInfo[] GetFilesByExtensions(this DirectoryInfo _DI, string _sNameWithoutExtn, string[] _asExt, bool _bRecurse = false)
        {
            if (_asExt != null)
            {
                var FileList = new List<FileInfo>();
                var enumFIs = _DI.EnumerateFiles("*", _bRecurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                foreach (var fi in enumFIs)
                {
                    // "*" accepts every name. Any other value must equal the whole name without
                    // extension, so "doc" matches doc.PDF but not doc2.pdf.
                    if (_sNameWithoutExtn == "*" || _sNameWithoutExtn.Is(Path.GetFileNameWithoutExtension(fi.Name)))
                    {
                        if (fi.Extension.IsOneOf(_asExt))
                        {
                            FileList.Add(fi);
                        }
                    }
                }
                return FileList.ToArray();
            }
            // With no extension list, the name filter and _bRecurse are ignored and only the
            // top-level files come back.
            return _DI.GetFiles();
        }
        #endregion

        #region Shorthand extension methods for environment .
        
        // Infers directory name from application settings.
        // Input path example - "C:/webroot//organisations/DemoOrg/clientfiles/doc.jpg";
        // Output path example - "~/organisations/DemoOrg/clientfiles/doc.jpg";
        // Ugly, but effective hack to please sadly mistaken rewrite developers.
        //
        public static string ReverseMapOrganisationsPath(this HttpServerUtility _Svr, string _sInPath)
        {
            // The configured organisations folder is replaced wherever it appears, ignoring case.
            // Backslashes are then turned into forward slashes so Windows paths come out in URL
            // form.
            string sOutPath = _sInPath.ReplaceCaseInsensitive(ProductSettings.OrganisationsFolder,"~/organisations");
            sOutPath = sOutPath.Replace("\\","/");
            return sOutPath;
        }
        #endregion

        #region Shorthand extensions for Session state variables
        /// <summary>
        /// A missing session entry gives _sDefault. A present entry gives its ToString text
        /// whatever its type.
        /// </summary>
        public static string SafeString(this System.Web.SessionState.HttpSessionState _session, string _sName, string _sDefault = "")
        {
            string sRtn = _sDefault;
            if (_session[_sName] != null)
            {
                sRtn = _session[_sName].ToString();
            }
            return sRtn;
        }
        public static int SafeInt(this System.Web.SessionState.HttpSessionState _session, string _sName, int _Default = 0)
        {
            int iRtn = _Default;
            if (_session[_sName] != null)
            {
                // TryParse writes 0 on failure, so the default has to be restored. For example, an
                // entry of "abc" with _Default 5 returns 5, not 0.
                if (!int.TryParse(_session[_sName].ToString(), out iRtn)) iRtn = _Default;
            }
            return iRtn;
        }
        #endregion // Shorthand extensions for Session state variables

        #region Shorthand extensions for DateTime.
        /// <summary>
        /// Only DateTime.MinValue has zero ticks, which is what SafeDateTime returns for a DBNull
        /// column.
        /// </summary>
        public static bool IsZero(this DateTime _dt)
        {
            return _dt.Ticks == 0;
        }

        /// <summary>
        /// Two-digit year, month and day, a dash, then 24-hour time, giving a 13-character stamp
        /// that sorts in time order within one century.
        /// </summary>
        public static string ToBatchString(this DateTime _dt)
        {
            return _dt.ToString("yyMMdd-HHmmss");
        }
        public static string ToHoursMinsString(this DateTime _dt)
        {
            return _dt.ToString("HH:mm");
        }
        public static string ToYearMonthDayString(this DateTime _dt)
        {
            return _dt.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// The seconds are never taken from the value. With _bWithSeconds the text ends in a
        /// literal ":00".
        /// </summary>
        public static string ToSqlString(this DateTime _dt, bool _bWithSeconds = false)
        {
            return _dt.ToString("yyyy-MM-dd HH:mm") + (_bWithSeconds ? ":00" : "");
        }
        public static string ToUniString(this DateTime _dt)
        {
            return _dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        #endregion

        #region Shorthand extensions for flags.
        /// <summary>
        /// Tests the low bit, which also works for negatives: -3 &amp; 1 is 1, so -3 is odd.
        /// </summary>
        public static bool IsOdd(this int _val)
        {
            return !((_val & 1) == 0);
        }
        public static bool IsEven(this int _val)
        {
            return ((_val & 1) == 0);
        }
        /// <summary>
        /// The enum is unboxed to int, so an enum whose underlying type is not int throws
        /// InvalidCastException. True when any bit of the mask is set: 5 with a mask of 6 gives 4,
        /// so true.
        /// </summary>
        public static bool HasFlag(this int _val, Enum _en)
        {
            return ((_val & (int)(object)_en) != 0);
        }
        public static int SetFlag(this int _val, Enum _en)
        {
            return _val | (int)(object)_en;
        }
        /// <summary>
        /// Clears every bit of the mask and leaves the others. For example, 7 with a mask of 2
        /// gives 5.
        /// </summary>
        public static int ClearFlag(this int _val, Enum _en)
        {
            return _val & ~(int)(object)_en;
        }
        #endregion

        #region Shorthand extensions for SQL.
        /// <summary>
        /// Each Safe* reader method indexes by column name, so a column absent from the result set
        /// throws IndexOutOfRangeException; use HasColumn first when unsure.
        /// </summary>
        public static string SafeString(this SqlDataReader _rdr, string _sFieldName)
        {
            if (_rdr[_sFieldName] == DBNull.Value)
            {
                return "";
            }
            return _rdr[_sFieldName].ToString();
        }
        public static bool SafeBool(this SqlDataReader _rdr, string _sFieldName)
        {
            if (_rdr[_sFieldName] == DBNull.Value)
            {
                return false;
            }

            string sVal = _rdr[_sFieldName].ToString();
            // Goes through the same word list as IsTrue, so a bit column comes back as the text
            // "True" and passes, as does "1".
            return sVal.IsTrue();
        }
        public static int SafeInt(this SqlDataReader _rdr, string _sFieldName)
        {
            int iRtn = 0;
            if (_rdr[_sFieldName] != DBNull.Value)
            {
                // A value that does not parse leaves iRtn at 0 because TryParse writes 0 on
                // failure.
                int.TryParse(_rdr[_sFieldName].ToString(), out iRtn);
            }
            return iRtn;
        }
        public static char SafeChar(this SqlDataReader _rdr, string _sFieldName)
        {
            char cTest = ' ';
            // SafeString turns DBNull into "", which falls through to the single-space default.
            string sTest = _rdr.SafeString(_sFieldName);
            if (sTest.NotEmpty())
            {
                cTest = sTest[0];
            }
            return cTest;
        }
        public static DateTime SafeDateTime(this SqlDataReader _rdr, string _sFieldName)
        {
            DateTime dtRtn = DateTime.MinValue;
            if (_rdr[_sFieldName] != DBNull.Value)
            {
                // A direct cast, so a non-null column that is not a datetime type throws
                // InvalidCastException.
                dtRtn = (DateTime)_rdr[_sFieldName];
            }
            return dtRtn;
        }
        public static bool HasColumn(this SqlDataReader _rdr, string _sColumnName)
        {
            try
            {
                // GetOrdinal throws IndexOutOfRangeException for an unknown name rather than
                // returning -1, so the catch is what produces false.
                return (_rdr.GetOrdinal(_sColumnName) >= 0);
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }
        public static string[] GetRow(this SqlDataReader _rdr)
        {
            List<string> sRow = new List<string>();
            for (int i = 0; i < _rdr.FieldCount; i++)
            {
                // DBNull's ToString is empty, so null columns become "" in the row.
                sRow.Add(_rdr[i].ToString());
            }
            return sRow.ToArray();
        }

        public static void AddParameter(this SqlParameterCollection _coll, string _sName, SqlDbType _type, object _value)
        {
            // The parameter is created and then looked up again by name to set its value, so
            // _sName must match how the collection indexes it.
            _coll.Add(new SqlParameter(_sName, _type));
            _coll[_sName].Value = _value;
        }
        public static void AddParameter(this SqlCommand _cmd, string _sName, SqlDbType _type, object _value)
        {
            _cmd.Parameters.AddParameter(_sName, _type, _value);
        }

        #endregion

        #region Array extensions
        /// <summary>
        /// Returns a new array: with lengths 2 and 3 the result has length 5, and the second array
        /// starts at index 2. A null argument throws.
        /// </summary>
        public static T[] Concatenate<T>(this T[] _array1, T[] _array2)
        {
            T[] arrBoth = new T[_array1.Length + _array2.Length];
            _array1.CopyTo(arrBoth, 0);
            _array2.CopyTo(arrBoth, _array1.Length);
            return arrBoth;
        }

        #endregion

        #region ez string method shortcuts null and empty tests

        public static bool IsEmpty(this string _sStr)
        {
            return string.IsNullOrEmpty(_sStr);
        }
        public static bool NotEmpty(this string _sStr)
        {
            return !string.IsNullOrEmpty(_sStr);
        }
        /// <summary>
        /// The class constraint keeps value types out, where the test would always be true.
        /// </summary>
        public static bool NotNull<T>(this T _o) where T : class
        {
            return _o != null;
        }
        #endregion

        #region Simple compares

        // 
        // Is = case insensitive equality, Has = case insensitive containment, Begins = case insensitive start-with, Ends - case insensitive end-with
        //

        public static bool Is(this string _sText, string _sCmp)
        {
            // Culture-aware and case-insensitive. Two nulls compare equal, and a null against text
            // compares unequal rather than throwing.
            try
            {
                return string.Compare(_sText, _sCmp, true) == 0;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Stops at the first case-insensitive hit. A null array throws when enumerated.
        /// </summary>
        public static bool IsOneOf(this string _sText, string[] _strs)
        {
            bool bRtn = false;
            foreach (string sCmp in _strs)
            {
                if (_sText.Is(sCmp))
                {
                    bRtn = true;
                    break;
                }
            }
            return bRtn;
        }
        #endregion

        #region Some specific tests

        public static bool IsTrue(this string _sText)
        {
            return _sText.IsOneOf(asTrueVals);
        }
        #endregion // Some specific tests

        #region Text scans by index

        /// <summary>
        /// FirstChar and LastChar index directly, so an empty string throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static char FirstChar(this string _sText)
        {
            return _sText[0];
        }
        public static char LastChar(this string _sText)
        {
            return _sText[_sText.Length - 1];
        }

        /// <summary>
        /// A length at or beyond the string returns the whole string, but a negative length reaches
        /// Substring and throws.
        /// </summary>
        public static string Left(this string _sText, int _Len)
        {
            if (_Len < _sText.Length)
            {
                return _sText.Substring(0, _Len);
            }
            return _sText;
        }
        /// <summary>
        /// When the character is absent, the whole string is returned. For "a.b.c" with '.', the
        /// default gives "a" and _bLeftOfLast gives "a.b".
        /// </summary>
        public static string Left(this string _sText, char _char, bool _bLeftOfLast = false)
        {
            int iLen = _bLeftOfLast ? _sText.LastIndexOf(_char) : _sText.IndexOf(_char);
            if (iLen < 0)
            {
                return _sText;
            }
            return _sText.Left(iLen);
        }
        public static string Left(this string _sText, string _str)
        {
            // Ordinal and case-insensitive. An empty _str is found at 0, so the result is "".
            int iLen = _sText.IndexOf(_str, StringComparison.OrdinalIgnoreCase);
            if (iLen < 0)
            {
                return _sText;
            }
            return _sText.Left(iLen);
        }

        public static string Right(this string _sText, int _Len)
        {
            if (_Len < _sText.Length)
            {
                return _sText.Substring(_sText.Length - _Len);
            }
            return _sText;
        }
        /// <summary>
        /// The default is the opposite of Left: for "a.b.c" with '.', the result is "c", and
        /// _bRightOfFirst gives "b.c". The found character itself is excluded.
        /// </summary>
        public static string Right(this string _sText, char _char, bool _bRightOfFirst = false)
        {
            int iLen = _bRightOfFirst ? _sText.IndexOf(_char) : _sText.LastIndexOf(_char); ;
            if (iLen < 0)
            {
                return _sText;
            }
            return _sText.Substring(iLen + 1);
        }

        public static int OccurencesOf(this string _sText, char _Ch)
        {
            int iCount = 0;
            foreach (char ch in _sText)
            {
                if (ch == _Ch)
                {
                    iCount++;
                }
            }
            return iCount;
        }
        /// <summary>
        /// Matches are counted without overlap because the search resumes past each match, so
        /// "aaaa" holds "aa" twice. The empty check stops IndexOf from finding "" at the same spot
        /// forever.
        /// </summary>
        public static int OccurencesOf(this string _sText, string _Str)
        {
            int iCount = 0;
            int iPos = 0;
            if (_Str.NotEmpty())
            {
                while ((iPos = _sText.IndexOf(_Str, iPos, StringComparison.InvariantCultureIgnoreCase)) != -1)
                {
                    iPos += _Str.Length;
                    iCount++;
                }
            }
            return iCount;
        }

        // b) String in string and also is it case sensitive?

        public static bool Has(this string _sText, char _Ch)
        {
            return _sText.IndexOf(_Ch) >= 0;
        }
        /// <summary>
        /// Unlike the char overload, this one ignores case and treats a null needle as not found.
        /// </summary>
        public static bool Has(this string _sText, string _Str)
        {
            if (_Str == null)
            {
                return false;
            }
            return _sText.IndexOf(_Str, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Begins and Ends compare case-insensitively using the current culture.
        /// </summary>
        public static bool Begins(this string _sText, string _Str)
        {
            return _sText.StartsWith(_Str, true, null);
        }
        public static bool Ends(this string _sText, string _Str)
        {
            return _sText.EndsWith(_Str, true, null);
        }

        // Split a string at predetermined positions.
        public static string[] Split(this string _sText, int[] _aIndex)
        {
            int iNext = 0;
            int iPos = 0;
            List<string> _outlist = new List<string>();

            // The loop also ends once a cut reaches the end of the text, so "abc" with {5} yields
            // just "abc" and no empty tail. An empty string yields an empty array.
            while (iNext < _sText.Length && iPos <= _aIndex.Length)
            {
                if (iPos == _aIndex.Length)
                {
                    _outlist.Add(_sText.Substring(iNext));
                }
                else
                {
                    // Math.Min clamps a cut beyond the end. A cut smaller than the previous one
                    // gives a negative length and throws.
                    _outlist.Add(_sText.Substring(iNext, Math.Min(_aIndex[iPos] - iNext, _sText.Length-iNext)));
                    iNext = _aIndex[iPos];
                }
                iPos++;
            }

            return _outlist.ToArray();
        }

        // Make a string that can be parsed just-like-javascript.
        public static Int32 jsParseInt(this string _sText)
        {
            Int32 iRtn = -1;
            try
            {
                int iPos;
                for (iPos = 0; iPos < _sText.Length; iPos++)
                {
                    if (!char.IsDigit(_sText[iPos]))
                    {
                        break;
                    }
                }
                if (iPos > 0)
                {
                    iRtn = Int32.Parse(_sText.Left(iPos));
                }
            }
            catch
            { /* NUTTIN' */ }

            return iRtn;
        }

        #endregion // Text scans by index

        #region String reformat and string-in-string replace.

        // This extension method may not appear in VS editor. Its perfectly valid.
        public static string ReplaceCaseInsensitive(this string _sText, string _sOldValue, string _sNewValue)
        {
            if (string.IsNullOrEmpty(_sOldValue))
            {
                return _sText;
            }
            int iLast = 0;
            string sTextMutating = _sText;
            // The culture-invariant case-insensitive search finds "ab" in "xAB".
            int index = sTextMutating.IndexOf(_sOldValue, StringComparison.InvariantCultureIgnoreCase);
            while ( index > -1)
            {
                sTextMutating = sTextMutating.Remove(index, _sOldValue.Length);
                sTextMutating = sTextMutating.Insert(index, _sNewValue);
                // Searching resumes after the inserted text, so a replacement that contains the
                // old value is not matched again. For "ABab" with "ab" replaced by "x", the result
                // is "xx" after two passes.
                iLast = index + _sNewValue.Length;
                index = sTextMutating.IndexOf(_sOldValue, iLast, StringComparison.InvariantCultureIgnoreCase);
            }
            return sTextMutating;
        }

        //Removes all whitespace from the given string.
        public static string RemoveWhitespace(this string _sText)
        {
            // Just step through char by char like the pioneers.
            int j = 0;
            // The buffer is sized for the worst case; j counts the characters kept and bounds the
            // final string.
            int len = _sText.Length;
            char[] newText = new char[len];

            for (int i = 0; i < len; i++)
            {
                char c = _sText[i];
                if (!char.IsWhiteSpace(c))
                {
                    newText[j] = c; j++;
                }
            }
            return new string(newText, 0, j);
        }

        //Replaces all extra whitespace in the given string with single spaces
        public static string ReduceWhitespace(this string _sText)
        {
            StringBuilder sb = new StringBuilder();
            bool inBlockSpace = false;

            for (int i = 0; i < _sText.Length; i++)
            {
                // Only the first character of each whitespace run is appended, as-is, so a run
                // that starts with a tab keeps that tab. Leading and trailing runs are shortened
                // but not removed.
                if (char.IsWhiteSpace(_sText[i]))
                {
                    if (inBlockSpace)
                        continue;
                    else
                        inBlockSpace = true;
                }
                else
                    inBlockSpace = false;

                sb.Append(_sText[i]);

            }

            return sb.ToString();

        }

        #endregion

        #region Shorthand extensions for Lists.
        /// <summary>
        /// Case-insensitive membership via Is, so "ABC" is found in a list holding "abc".
        /// </summary>
        public static bool Has(this List<string> _list, string _str)
        {
            foreach (string sTest in _list)
            {
                if (sTest.Is(_str))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region String to Rectangle.
        /// <summary>
        /// Parts are read in the order x, y, width, height: "6,7,57,77" gives a 57 by 77 rectangle
        /// at (6,7). Fewer than four parts throws IndexOutOfRangeException, extra parts are
        /// ignored, and a non-number throws FormatException.
        /// </summary>
        public static Rectangle MakeRectangle(this string _sValues)
        {
            string[] arrIntVals = _sValues.Split(','); // 6,7,57,77
            int[] iVals = new int[4];
            for (int i = 0; i < iVals.Length; i++)
            {
                iVals[i] = Convert.ToInt32(arrIntVals[i].Trim());
            }
            return new Rectangle(iVals[0], iVals[1], iVals[2], iVals[3]);
        }
        #endregion

        #region Wildcarded string test.

        /// <summary>
        /// Compares character classes position by position: each position must be a letter in both
        /// strings or a digit in both. Pattern "AB12" accepts "xy99" but rejects "x199". Lengths
        /// must be equal and the value non-empty.
        /// </summary>
        public static bool MatchesPattern(this string _sVal, string _sPattern)
        {
            bool bLooksOK = true;
            if (_sVal.IsEmpty() || _sVal.Length != _sPattern.Length)
            {
                return false;
            }
            for (int i = 0; i < _sPattern.Length; i++)
            {
                if (!char.IsLetter(_sPattern[i]) || !char.IsLetter(_sVal[i]))
                {
                    if (!char.IsDigit(_sPattern[i]) || !char.IsDigit(_sVal[i]))
                    {
                        return false;
                    }
                }
            }
            return bLooksOK;
        }

        public static bool WildcardMatch(this string _sVal, string _sWildPattern, bool _bIgnoreCase = true)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then mapped to .* and ., so
            // only those two act as wildcards. The ^ and $ anchors force a whole-string match.
            string sPattern = "^" + Regex.Escape(_sWildPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            Regex RE = new Regex(sPattern, _bIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            // Newlines become spaces because . does not match \n by default; without this, "*"
            // would fail across lines.
            return RE.IsMatch(_sVal.Replace("\n", " "));
        }
        public static bool WildcardHas(this string _sVal, string _sWildPattern)
        {
            // Wrapping the pattern in * turns the whole-string match into a case-insensitive
            // contains test.
            return _sVal.WildcardMatch("*" + _sWildPattern + "*", true);
        }

        #endregion Wildcarded string test.

        #region XML extensions

        /// <summary>
        /// Joins only the direct text and CDATA children, not text nested deeper, and trims the
        /// result. A child path that selects nothing makes x null; the exception is swallowed, so
        /// the result is "".
        /// </summary>
        public static string SafeInnerText(this XmlNode _xN, string _sChildName = null)
        {
            string sRtn = "";
            try
            {
                XmlNode x = _sChildName.NotEmpty() ? _xN.SelectSingleNode(_sChildName) : _xN;
                foreach (XmlNode xN in x.ChildNodes)
                {
                    if (xN.NodeType == XmlNodeType.Text || xN.NodeType == XmlNodeType.CDATA)
                    {
                        sRtn += xN.Value;
                    }
                }
            }
            catch { }
            
            return sRtn.Trim();
        }
        public static bool HasChild(this XmlNode _xN, string _sChildName)
        {
            // _sChildName is an XPath expression evaluated relative to the node. A null node gives
            // false instead of throwing.
            return (_xN != null) && (_xN.SelectSingleNode(_sChildName) != null);
        }
        #endregion XML extensions

        #region Dictionary extensions

        // Dictionaries save to known delimiters which may or may not be encoded.
        // Dictionary is non-nested linear.
        //
        public static string SimpleSerialise(this Dictionary<string, string> _Dict)
        {
            string sRtn = "";
            foreach (KeyValuePair<string, string> kvP in _Dict)
            {
                // Each pair becomes [[key[=]value]], so {a:1, b:2} gives "[[a[=]1]][[b[=]2]]" in
                // enumeration order.
                sRtn += "[[" + kvP.Key + "[=]" + kvP.Value + "]]";
            }
            return sRtn;
        }

        public static void SimpleDeserialise(this Dictionary<string, string> _Dict, string _sDict)
        {
            // Null or empty input leaves the existing entries untouched. Otherwise the dictionary
            // is cleared before loading.
            if (_sDict.NotEmpty())
            {
                _Dict.Clear();
                // Splitting on both brackets leaves one "key[=]value" piece per entry. The empty
                // pieces between "]]" and "[[" are dropped.
                string[] asDict = _sDict.Split(new string[] { "]]", "[[" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string sItem in asDict)
                {
                    string[] asItem = sItem.Split(new string[] { "[=]" }, StringSplitOptions.None);
                    // A piece without exactly one separator is skipped. For example, a value that
                    // itself contains "[=]" splits into three parts and is lost.
                    if (asItem.Length == 2)
                    {
                        // Add throws ArgumentException if the same key appears twice in the text.
                        _Dict.Add(asItem[0], asItem[1]);
                    }
                }
            }
        }
        #endregion Dictionary extensions
    }
    #endregion

}
