/*
 * Registers a scalar DateDiff function with the SQLite engine and builds SQLite SQL fragments for
 * date, string and numeric operations. Constructing SqLiteFunctionFormatter registers
 * SQLiteDateDiffFunction, which the DATEDIFF call emitted by FormatDateDiff relies on. Every other
 * Format method splices caller-supplied SQL expressions verbatim into a parenthesized fragment, so
 * the inputs must already be valid SQL.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.SQLite
{
    [SQLiteFunction(Name = "DateDiff", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal sealed class SQLiteDateDiffFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // Any NULL argument makes the whole call return NULL instead of throwing.
            if (args.Any(o => o == DBNull.Value)) { return null; }
            var datepart = System.Convert.ToString(args[0]);
            // An empty or missing date part also yields NULL rather than reaching the
            // ArgumentException in DateDiffImpl.
            if (String.IsNullOrEmpty(datepart)) { return null; }
            // Values that fail to convert raise ArgumentException through ToDateTime.
            var startDate = ToDateTime(args[1]);
            var endDate = ToDateTime(args[2]);
            return DateDiffImpl(startDate, endDate, datepart);
        }

        private static int DateDiffImpl(DateTime startTime, DateTime endTime, string part)
        {
            // fix corrects a raw unit count to whole elapsed units: a non-negative count is
            // lowered by one if start plus that many units overshoots the end, a negative one
            // raised if it falls short. E.g. 2020-03-15 to 2021-03-10 by year: 1, but 2021-03-15 >
            // end, so 0.
            Func<int, DateTime, Func<int, DateTime>, int> fix = (res, endDate, calcEnd) => res >= 0 ?
                calcEnd(res) > endDate ? res - 1 : res :
                calcEnd(res) < endDate ? res + 1 : res;
            // The match ignores case, and each datepart accepts several aliases.
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy":
                    return fix(endTime.Year - startTime.Year, endTime, years => startTime.AddYears(years));
                case "quarter": case "qq": case "q":
                    // Quarters are whole months divided by 3 with integer truncation, so 7 months
                    // gives 2.
                    return DateDiffImpl(startTime, endTime, "month") / 3;
                case "month": case "mm": case "m":
                    // E.g. 2020-01-31 to 2020-03-30 gives 2 raw months, but AddMonths(2) is
                    // 2020-03-31, past the end, so the result is 1.
                    return fix((endTime.Year - startTime.Year) * 12 + endTime.Month - startTime.Month, endTime, months => startTime.AddMonths(months));
                // Day-like parts count elapsed 24-hour spans truncated toward zero, not calendar
                // boundaries: 1.9 days gives 1, -1.9 gives -1.
                case "dayofyear": case "dy": case "y": case "day": case "dd": case "d":
                    return (int)(endTime - startTime).TotalDays;
                case "week": case "wk": case "ww":
                    // Weeks are elapsed days over 7, truncated, so 13 days gives 1.
                    return (int)((endTime - startTime).TotalDays / 7.0);
                case "hour": case "hh": case "h":
                    return (int)(endTime - startTime).TotalHours;
                case "minute": case "mi": case "n":
                    return (int)(endTime - startTime).TotalMinutes;
                case "second": case "ss": case "s":
                    return (int)(endTime - startTime).TotalSeconds;
                case "millisecond": case "ms":
                    return (int)(endTime - startTime).TotalMilliseconds;
                // An unknown date part raises ArgumentException naming it.
                default: throw new ArgumentException(String.Format("Date part '{0}' is not recognized.", part));
            }
        }

        private static DateTime ToDateTime(object source)
        {
            // The original conversion error is kept as the inner exception.
            try { return System.Convert.ToDateTime(source); }
            catch (Exception ex) { throw new ArgumentException(String.Format("DateDiff Input value '{0}' can not be converted to a DateTime.", source), ex); }
        }
    }

    internal sealed class SqLiteFunctionFormatter : FunctionFormatter
    {
        public SqLiteFunctionFormatter()
        {
            // Registration happens in the constructor, so a formatter must be created before SQL
            // using DATEDIFF runs.
            SQLiteFunction.RegisterFunction(typeof(SQLiteDateDiffFunction));
        }

        public override string FormatDateAdd(string interval, string units, string datetime)
        {
            // Strips quoting so an interval passed as a SQL literal, e.g. N'month', becomes month
            // before matching.
            interval = interval.Replace("N'", String.Empty).Replace("'", String.Empty);
            switch (interval.ToUpper())
            {
                case "YEAR":
                    // Each case builds a date modifier by concatenating units with a unit name,
                    // e.g. units 3 gives '3 years'. The output keeps fractional seconds.
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ({1} || ' years')))", datetime, units);
                case "QUARTER":
                    // Quarters become 3 times as many months, and weeks below become 7 times as
                    // many days.
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ((3 * {1}) || ' months')))", datetime, units);
                case "MONTH":
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ({1} || ' months')))", datetime, units);
                case "WEEK":
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ((7 * {1}) || ' days')))", datetime, units);
                case "DAYOFYEAR": case "WEEKDAY": case "DAY":
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ({1} || ' days')))", datetime, units);
                case "HOUR":
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ({1} || ' hours')))", datetime, units);
                case "MINUTE":
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ({1} || ' minutes')))", datetime, units);
                case "SECOND":
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, ({1} || ' seconds')))", datetime, units);
                case "MILLISECOND":
                    // Milliseconds become fractional seconds, so 1500 gives '1.5 seconds'.
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}, (({1} / 1000.0) || ' seconds')))", datetime, units);
                default:
                    return String.Format("(STRFTIME('%Y-%m-%d %H:%M:%f', {0}) + STRFTIME('%Y-%m-%d %H:%M:%f', {1}, 'unixepoch'))", datetime, units);
            }
        }

        public override string FormatDateDiff(string interval, string startDate, string endDate)
        {
            // The interval passes through unchanged and reaches SQLiteDateDiffFunction.Invoke as
            // its first argument.
            return String.Format("(DATEDIFF({0}, {1}, {2}))", interval, startDate, endDate);
        }

        public override string FormatBinary(string value)
        {
            return String.Format("(CAST ({0} AS BLOB))", value);
        }

        public override string FormatNow()
        {
            return "(DATETIME('NOW'))";
        }

        public override string FormatToday()
        {
            return "(DATETIME('NOW', 'START OF DAY'))";
        }

        public override string FormatDay(string date)
        {
            return String.Format("(STRFTIME('%d', {0}))", date);
        }

        public override string FormatMonth(string date)
        {
            return String.Format("(STRFTIME('%m', {0}))", date);
        }

        public override string FormatYear(string date)
        {
            return String.Format("(STRFTIME('%Y', {0}))", date);
        }

        public override string FormatDayOfWeek(string date)
        {
            // %w yields 0 for Sunday through 6 for Saturday. (w + 6) % 7 + 1 maps Monday to 1 and
            // Sunday to 7: Sunday 0 gives 6 % 7 + 1 = 7.
            return String.Format("((STRFTIME('%w', {0}) + 6) % 7 +1)", date);
        }

        public override string FormatDayOfYear(string date)
        {
            return String.Format("(STRFTIME('%j', {0}))", date);
        }

        public override string FormatQuarter(string date)
        {
            // Integer division groups months in threes: month 11 gives 1 + 10 / 3 = 4.
            return String.Format("(1 + ((STRFTIME('%m', {0}) - 1) / 3))", date);
        }

        public override string FormatHour(string date)
        {
            return String.Format("(STRFTIME('%H', {0}))", date);
        }

        public override string FormatMinute(string date)
        {
            return String.Format("(STRFTIME('%M', {0}))", date);
        }

        public override string FormatSecond(string date)
        {
            return String.Format("(STRFTIME('%S', {0}))", date);
        }

        public override string FormatDateOnly(string date)
        {
            return String.Format("(DATETIME({0}, 'START OF DAY'))", date);
        }

        public override string FormatDate(string year, string month, string day)
        {
            // Each part is left-padded with zeros and trimmed to its last 4 or 2 characters: year
            // 987 gives 0987, month 3 gives 03.
            return String.Format("(DATETIME(SUBSTR('0000' || {0}, -4, 4) || '-' || SUBSTR('00' || {1}, -2, 2) || '-' || SUBSTR('00' || {2}, -2, 2)))", year, month, day);
        }

        public override string FormatDateTime(string year, string month, string day, string hour, string minute)
        {
            // Seconds are always fixed at 00.000.
            return String.Format("(DATETIME(SUBSTR('0000' || {0}, -4, 4) || '-' || SUBSTR('00' || {1}, -2, 2) || '-' || SUBSTR('00' || {2}, -2, 2) || ' ' || SUBSTR('00' || {3}, -2, 2) || ':' || SUBSTR('00' || {4}, -2, 2) || ':00.000'))", year, month, day, hour, minute);
        }

        public override string FormatTrunc(string number, string digits)
        {
            // Scales by 10^digits, casts to INTEGER to drop the remaining fraction, then scales
            // back.
            return String.Format("(CAST({0} * POWER(10, {1}) AS INTEGER) / POWER(10, {1}))", number, digits);
        }

        public override string FormatSubstring(string source, string start, string length)
        {
            return String.Format("(SUBSTR({0}, {1}, {2}))", source, start, length);
        }

        public override string FormatLeft(string value, string length)
        {
            return String.Format("(SUBSTR({0}, 1, {1}))", value, length);
        }

        public override string FormatRight(string value, string length)
        {
            // Starts at LENGTH - n + 1, so 'abcdef' with length 2 starts at 5 and gives 'ef'.
            return String.Format("(SUBSTR({0}, LENGTH({0}) - {1} + 1, {1}))", value, length);
        }
    }
}
