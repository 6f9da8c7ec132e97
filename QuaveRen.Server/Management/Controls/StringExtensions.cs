using QuaveRen.DataModel.RelationalProvider.Definition;
using System;
using System.Text;

namespace QuaveRen.Server.Management.Controls
{
	internal static class StringExtensions
	{
		/// <summary>
		/// These two arrays are parallel: a character's index here selects its replacement in
		/// EscapeWith. Keep the order and length in step.
		/// </summary>
		static readonly char[] CharsToEscape = { '\'', '"', '\\', ':', '\r', '\n' };
		static readonly string[] EscapeWith = { @"\'", @"\""", @"\\", @"\:", @"\r", @"\n" };

		/// <summary>
		/// Null or empty input is returned as is. A string with nothing to escape is returned as
		/// the same instance.
		/// </summary>
		public static string JsEscape(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;

			// Search for any of the characters to escape
			int pos = s.IndexOfAny(CharsToEscape);

			// If none found, we're done here
			if (pos == -1)
				return s;

			// Create a new StringBuilder with enough capacity to handle some of our anticipated
			// overflow. We only drop 1-2 characters per escape sequence, so our allocation should
			// be sufficient in most cases, without being overly wasteful.
			StringBuilder sb = new StringBuilder(2 * s.Length);

			// Copy the "safe" part of the string that we've already iterated over
			sb.Append(s.Substring(0, pos));

			// Each escape adds at most one character, so the capacity of twice the length always
			// suffices.
			for (int i = pos; i < s.Length; i++)
			{
				// Find next character to escape
				pos = System.Array.IndexOf(CharsToEscape, s[i]);

				// If character found, add appropriate escape sequence
				if (pos >= 0)
					sb.Append(EscapeWith[pos]);

				// Otherwise just add plain character
				else
					sb.Append(s[i]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Formats db binding for js usage.
		/// </summary>
		/// <param name="binding">schema.table binding.</param>
		/// <returns>Formatted schema name + table name or '_' + table name if schema is null or empty.</returns>
		public static string FormatBinding(this string binding)
		{
			var tableName = DbTableName.ParseFromBinding(binding);
			
			// With schema "dbo" and table "Orders" this gives "dbo_Orders". Without a schema it
			// gives "_Orders".
			if (!String.IsNullOrEmpty(tableName.SchemaName))
				return String.Format("{0}_{1}", tableName.SchemaName, tableName.TableName);
			
			return "_" + tableName.TableName;
		}
	}
}
