/*
 * String helpers for script output: escaping text for script literals and turning a table binding
 * into an identifier-style name.
 */
using System;
using System.Text;

namespace QuaveRen.Server.Management.Controls
{
  static class StringExtensions
  {
    /// <summary>
    /// The two arrays are parallel: each character is replaced by the string at the same index, so
    /// their order and length must match.
    /// </summary>
    private static readonly char[] CharsToEscape = { '\'', '"', '\\', ':', '\r', '\n' };
    private static readonly string[] EscapeWith = { @"\'", @"\""", @"\\", @"\:", @"\r", @"\n" };

    public static string JsEscape(this string s)
    {
      if (string.IsNullOrEmpty(s)) return s;

      var firstEscapable = s.IndexOfAny(CharsToEscape);
      if (firstEscapable < 0)
        return s;

      // there are something to escape
      var buffer = new StringBuilder(2 * s.Length);
      // Text before the first escapable character is copied as is; each escape adds one character,
      // so twice the length covers the worst case, e.g. a:b becomes a\:b.
      buffer.Append(s.Substring(0, firstEscapable));
      for (int i = firstEscapable; i < s.Length; i++)
      {
        int charIdx = Array.IndexOf(CharsToEscape, s[i]);
        if (charIdx >= 0)
          buffer.Append(EscapeWith[charIdx]);
        else
          buffer.Append(s[i]);
      }

      return buffer.ToString();
    }

    public static string FormatBinding(this string binding)
    {
      // Schema s and table t give s_t; without a schema the result is _t.
      var tableName = DataModel.RelationalProvider.Definition.DbTableName.ParseFromBinding(binding);
      if (!string.IsNullOrEmpty(tableName.SchemaName))
        return string.Format("{0}_{1}", tableName.SchemaName, tableName.TableName);
      return "_" + tableName.TableName;
    }

  }
}
