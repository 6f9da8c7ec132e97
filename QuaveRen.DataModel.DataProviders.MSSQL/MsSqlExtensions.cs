/*
 * Adjusts the millisecond part of a DateTime for values near the end of a second. Both the
 * parameter wrapper and the literal formatter apply it before a value is used.
 */
using System;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    internal static class MsSqlExtensions
    {
        public static DateTime MsSqlRound(this DateTime value)
        {
            var milliseconds = value.Millisecond;
            // Milliseconds from 995 up become 997, 992 to 994 become 993, and 991 becomes 990.
            // Every other value is kept: 998 gives 997, and 500 stays 500.
            if (milliseconds >= 995)
            {
                milliseconds = 997;
            }
            else if (milliseconds >= 992)
            {
                milliseconds = 993;
            }
            else if (milliseconds == 991)
            {
                milliseconds = 990;
            }
            // The value is rebuilt only when the milliseconds changed. Rebuilding from whole
            // fields drops ticks below a millisecond, which an unchanged value keeps.
            if (milliseconds != value.Millisecond)
            {
                value = new DateTime(value.Year,
                    value.Month,
                    value.Day,
                    value.Hour,
                    value.Minute,
                    value.Second,
                    milliseconds,
                    value.Kind);
            }
            return value;
        }
    }
}
