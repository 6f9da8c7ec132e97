/*
 * Renders string and byte-array values as SQLite literals.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.DataModel.DataProviders.SQLite
{
    internal sealed class SQLiteLiteralFormatter : LiteralFormatter
    {
        protected override string FormatString(string value)
        {
            // Doubles quotes: O'Brien becomes 'O''Brien'.
            return String.Format("'{0}'", value.Replace("'", "''"));
        }

        protected override string FormatBinary(byte[] value)
        {
            // Bytes 0A FF become X'0AFF'.
            return "X'" + BitConverter.ToString(value).Replace("-", String.Empty) + "'";
        }
    }
}
