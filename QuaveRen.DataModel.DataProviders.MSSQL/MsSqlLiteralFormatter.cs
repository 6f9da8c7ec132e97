using System;
using System.Globalization;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    /// <summary>
    /// Provides functionality to represent literal values as formatted strings that are compatible to a SQL syntax provider.
    /// </summary>
    public sealed class MsSqlLiteralFormatter : LiteralFormatter
    {
        /// <summary>
        /// Rounds to SQL Server datetime precision before formatting, so literals match values sent
        /// through parameters.
        /// </summary>
        protected override string FormatDateTime(DateTime value)
        {
            value = value.MsSqlRound();
            return base.FormatDateTime(value);
        }

        protected override string FormatInteger(object value)
        {
            var v = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            var s = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Values at or beyond the int bounds, or with a decimal point in their invariant text,
            // get an explicit cast (BIGINT at or beyond the int bounds, otherwise INT); others use
            // the base formatting. For example 3.7 becomes CAST(3.7 AS INT).
            if (v >= int.MaxValue || v <= int.MinValue || s.IndexOf(".", StringComparison.Ordinal) >= 0)
            {
                var type = (v >= int.MaxValue || v <= int.MinValue) ? "BIGINT" : "INT";
                return string.Format("CAST({0} AS {1})", s, type);
            }
            return base.FormatInteger(value);
        }
    }
}
