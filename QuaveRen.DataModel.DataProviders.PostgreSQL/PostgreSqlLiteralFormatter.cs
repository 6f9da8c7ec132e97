/*
 * Writes .NET strings, timestamps and byte arrays as PostgreSQL literal text.
 */
using System;
using System.Globalization;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    internal class PostgreSqlLiteralFormatter : LiteralFormatter
    {
        protected override string FormatString(string value)
        {
            // Each single quote is doubled, so it's becomes 'it''s'.
            return $"'{value.Replace("'", "''")}'";
        }

        protected override string FormatDateTime(DateTime value)
        {
            // Milliseconds are written only when they are non-zero. The invariant culture keeps
            // the digits and separators the same under every locale.
            return $"TIMESTAMP '{value.ToString(value.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}'";
        }

        protected override string FormatBinary(byte[] value)
        {
            // PostgreSQL reads no 0x literal; bytea takes hex text, so bytes 0x0A, 0xFF become
            // '\x0AFF'::bytea.
            return $"'\\x{BitConverter.ToString(value).Replace("-", string.Empty)}'::bytea";
        }
    }
}
