/*
 * Escapes values for LDAP search filters by turning each listed special character into a backslash
 * and two hex digits.
 */
using System;
using System.Linq;
using System.Text;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal static class Utils
  {
    private static readonly char[] CharsToEscape = new[] { '(', ')', '*', '\\', '/', ',' };

    internal static string EscapeFilterValue(string value)
    {
      // With nothing to escape, the same string instance is returned and no builder is allocated.
      int index = value.IndexOfAny(CharsToEscape);
      if (index == -1)
      {
        return value;
      }

      StringBuilder builder = new StringBuilder(2 * value.Length);
      builder.Append(value.Substring(0, index));

      for (int i = index; i < value.Length; i++)
      {
        index = Array.IndexOf(CharsToEscape, value[i]);
        if (index >= 0)
        {
          builder.Append('\\');
          // Writes the character code as two lowercase hex digits, so "a(b" becomes "a\28b".
          builder.Append(((int)value[i]).ToString("x2"));
        }
        else
        {
          builder.Append(value[i]);
        }
      }

      return builder.ToString();
    }
  }
}
