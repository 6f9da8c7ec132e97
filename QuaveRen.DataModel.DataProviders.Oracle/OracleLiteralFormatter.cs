/*
 * Writes a DateTime as an Oracle literal. With zero milliseconds it becomes a to_date call at
 * second precision; otherwise it becomes a to_timestamp call with three fractional digits (FF3).
 * Formatting uses the invariant culture, so the digits and separators match the fixed masks
 * whatever the current culture is.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.DataModel.DataProviders.Oracle
{
	using System.Globalization;

	internal sealed class OracleLiteralFormatter : LiteralFormatter
	{
        protected override string FormatDateTime(DateTime value)
        {
            string strDateFormat;
            string converter;
            if (value.Millisecond == 0)
            {
                strDateFormat = "yyyy-MM-dd HH:mm:ss";
                converter = "to_date({0}, 'YYYY-MM-DD HH24:MI:SS')";
            }
            else
            {
                strDateFormat = "yyyy-MM-dd HH:mm:ss.fff";
                converter = "to_timestamp({0}, 'YYYY-MM-DD HH24:MI:SS.FF3')";
            }
            var strValue = string.Format("'{0}'", value.ToString(strDateFormat, CultureInfo.InvariantCulture));
            return string.Format(converter, strValue);
        }
	}
}
