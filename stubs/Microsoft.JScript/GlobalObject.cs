// Small replacement for the one Microsoft.JScript member Raldator.LibUtils calls (Mono ships no Microsoft.JScript),
// written from its caller (src/FenveviaWebLetterInfo.cs: Body = GlobalObject.unescape(value)).
// unescape follows JavaScript's rules (ECMA-262 B.2.2): %uXXXX and %XX (hex digits) become that character;
// anything else, including a lone '%' and '+', is left as is. Like JScript, a null argument reads as "undefined".
using System;
using System.Text;

namespace Microsoft.JScript
{
	public class GlobalObject
	{
		public static string unescape(object @string)
		{
			string s = @string == null ? "undefined" : Convert.ToString(@string, System.Globalization.CultureInfo.InvariantCulture);
			if (s.IndexOf('%') < 0) return s;
			var sb = new StringBuilder(s.Length);
			for (int k = 0; k < s.Length; k++)
			{
				char c = s[k];
				if (c == '%')
				{
					if (k + 5 < s.Length && s[k + 1] == 'u' && Hex(s, k + 2, 4, out int u)) { sb.Append((char)u); k += 5; continue; }
					if (k + 2 < s.Length && Hex(s, k + 1, 2, out int b)) { sb.Append((char)b); k += 2; continue; }
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		static bool Hex(string s, int at, int n, out int value)
		{
			value = 0;
			for (int i = at; i < at + n; i++)
			{
				if (!Uri.IsHexDigit(s[i])) return false;
				value = value * 16 + Uri.FromHex(s[i]);
			}
			return true;
		}
	}
}
