/*
 * XML helpers for strings: one tells whether text must go in CDATA because it starts or ends with
 * whitespace or contains '<', '>' or '&'. A second detects characters XML does not allow, and a
 * third rewrites those as hex.
 */
using System;
using System.Linq;
using System.Xml;

namespace QuaveRen.Server.Runner
{
	public static class StringExtensions
	{
		private static readonly char[] PositionalCharacters = { '\t', '\n', '\r', ' ' };
		private static readonly char[] RestrictedCharacters = { '<', '>', '&' };

		public static bool RequiresCData(this string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			if (PositionalCharacters.Any(pc => pc == text[0] || pc == text[text.Length - 1]))
				return true;

			return text.IndexOfAny(RestrictedCharacters) >= 0;
		}

		public static bool HasInvalidXmlChars(this string text)
		{
			return text.Where(ch => !XmlConvert.IsXmlChar(ch)).Any();
		}

		public static string ConvertInvalidXmlCharsToHex(this string text)
		{
			string result = string.Empty;
			foreach (char ch in text)
			{
				if (XmlConvert.IsXmlChar(ch))
				{
					result = result + ch;
				}
				else
				{
					int code = Convert.ToInt32(ch);
					// Uppercase hex without padding, so U+0001 becomes "0x1" and U+001F becomes
					// "0x1F".
					result += string.Format("0x{0:X}", code);
				}
			}
			return result;
		}
	}
}
