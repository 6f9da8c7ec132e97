/*
 * XML text helpers: decide whether a string must go in a CDATA section, detect characters XML
 * cannot carry, and replace those characters with hex codes.
 */
using System;
using System.Linq;
using System.Xml;

namespace QuaveRen.Server.Runner {
    public static class StringExtensions {
        private static readonly char[] PositionalCharacters = new char[] { '\t', '\n', '\r', ' ' };
        private static readonly char[] RestrictedCharacters = new char[] { '<', '>', '&' };

        public static bool RequiresCData(this string text) {
            if (string.IsNullOrEmpty(text))
                return false;

            // cannot leave white space at the start or end
            if (PositionalCharacters.Any(pc => pc == text[0] || pc == text[text.Length - 1]))
                return true;

            return text.IndexOfAny(RestrictedCharacters) >= 0;
        }

        public static bool HasInvalidXmlChars(this string text) {
            // A null string throws ArgumentNullException from the LINQ call instead of returning
            // false.
            return text.Where(ch => !XmlConvert.IsXmlChar(ch)).Any();
        }

        public static string ConvertInvalidXmlCharsToHex(this string text) {
            var result = string.Empty;

            foreach (var ch in text) {
                if (XmlConvert.IsXmlChar(ch))
                    result += ch;
                else {
                    int chValue = Convert.ToInt32(ch);
                    // Hex is unpadded, so U+0001 becomes "0x1" and U+FFFE becomes "0xFFFE".
                    result += $"0x{chValue:X}";
                }
            }

            return result;
        }
    }
}
