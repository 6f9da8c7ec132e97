/*
 * Turns model functions into PostgreSQL SQL text. Each method takes operands that are already SQL
 * fragments and splices them into a template. Results are wrapped in parentheses so they can sit
 * inside larger expressions without changing precedence. Interval names are stripped of quotes and
 * upper-cased before they are matched.
 */
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    internal sealed class PostgreSqlFunctionFormatter : FunctionFormatter
    {
        public override string FormatText(string value, string length)
        {
            // The length is inserted as written, so "10" gives (CAST(x AS VARCHAR(10))).
            return $"(CAST({value} AS VARCHAR({length})))";
        }

        public override string FormatBinary(string item)
        {
            // The item is cast to text, LEFT keeps its first 16 characters, and that text is cast
            // to bytea.
            return $"(CAST (LEFT(CAST({item} AS TEXT), 16) AS BYTEA))";
        }

        /// <summary>
        /// The interval arrives as a quoted literal, so quotes are stripped. The units may be any
        /// expression (a literal, a column, a parameter) and multiply a one-unit interval.
        /// QUARTER has no direct form here and is turned into months: 2 quarters gives
        /// (2) * INTERVAL '3 month'.
        /// </summary>
        public override string FormatDateAdd(string interval, string units, string datetime)
        {
            interval = interval.Replace("'", string.Empty);
            int number = 1;

            if (interval.ToUpper() == "QUARTER")
            {
                interval = "month";
                number *= 3;
            }

            // Other units pass through as written, so 'DAY' with units 5 gives datetime + (5) *
            // INTERVAL '1 DAY'.
            return $"{datetime} + ({units}) * INTERVAL '{number} {interval}'";
        }

        public override string FormatDateDiff(string interval, string startDate, string endDate)
        {
            interval = interval.Replace("'", string.Empty);

            // YEAR, QUARTER and MONTH compare calendar fields only, so Dec 31 to Jan 1 counts as 1
            // year. Smaller units divide the elapsed epoch seconds and TRUNC drops the fraction
            // (an INT cast alone would round it).
            switch (interval.ToUpper())
            {
                case "YEAR":
                    return $"(EXTRACT( YEAR FROM {endDate} ) - EXTRACT( YEAR FROM {startDate} ))";

                case "QUARTER":
                    // Month difference divided by 3 as integers: Jan to Jul is 6 months, giving 2.
                    return $"(CAST(((EXTRACT( YEAR FROM {endDate} ) - EXTRACT( YEAR FROM {startDate} )) * 12) + EXTRACT(MONTH FROM {endDate} ) - EXTRACT(MONTH FROM {startDate} ) AS INT) / 3)";

                case "MONTH":
                    return $"(((EXTRACT( YEAR FROM {endDate} ) - EXTRACT( YEAR FROM {startDate} )) * 12) + EXTRACT(MONTH FROM {endDate} ) - EXTRACT(MONTH FROM {startDate} ))";

                case "WEEK":
                    // One week is 7 * 24 * 60 * 60 = 604800 seconds, so 13 elapsed days give about
                    // 1.86, which truncates to 1.
                    return $"(CAST(TRUNC(EXTRACT(EPOCH FROM {endDate} - {startDate}) / (7 * 24 * 60 * 60)) AS INT))";

                // DAYOFYEAR and WEEKDAY use DAY's formula, so all three count whole elapsed days.
                case "DAYOFYEAR":
                case "WEEKDAY":
                case "DAY":
                    return $"(CAST(TRUNC(EXTRACT(EPOCH FROM {endDate} - {startDate}) / (24 * 60 * 60)) AS INT))";

                case "HOUR":
                    return $"(CAST(TRUNC(EXTRACT(EPOCH FROM {endDate} - {startDate}) / (60 * 60)) AS INT))";

                case "MINUTE":
                    return $"(CAST(TRUNC(EXTRACT(EPOCH FROM {endDate} - {startDate}) / 60) AS INT))";

                case "SECOND":
                    // SECOND and MILLISECOND are not truncated: 1.5 elapsed seconds give 1.5, or
                    // 1500 milliseconds.
                    return $"(EXTRACT(EPOCH FROM {endDate} - {startDate}))";

                case "MILLISECOND":
                    return $"(EXTRACT(EPOCH FROM {endDate} - {startDate}) * 1000)";

                default:
                    // Any other unit raises NotSupportedException carrying the stripped interval
                    // text.
                    throw new System.NotSupportedException(interval);
            }
        }

        public override string FormatNow()
        {
            return $"(now())";
        }

        public override string FormatToday()
        {
            return $"(current_date)";
        }

        public override string FormatDay(string date)
        {
            return $"(extract(day from {date}))";
        }

        public override string FormatMonth(string date)
        {
            return $"(extract(month from {date}))";
        }

        public override string FormatYear(string date)
        {
            return $"(extract(year from {date}))";
        }

        public override string FormatDayOfWeek(string date)
        {
            // PostgreSQL's dow runs from Sunday 0 to Saturday 6. Adding 6, taking mod 7 and adding
            // 1 makes Monday 1 and Sunday 7, for example Sunday gives (0 + 6) % 7 + 1 = 7.
            return $"((CAST(extract(dow from {date}) AS INT) + 6) % 7 + 1)";
        }

        public override string FormatDayOfYear(string date)
        {
            return $"(extract(doy from {date}))";
        }

        public override string FormatQuarter(string date)
        {
            return $"(extract(quarter from {date}))";
        }

        public override string FormatHour(string date)
        {
            return $"(extract(hour from {date}))";
        }

        public override string FormatMinute(string date)
        {
            return $"(extract(minute from {date}))";
        }

        public override string FormatSecond(string date)
        {
            return $"(extract(second from {date}))";
        }

        public override string FormatDateOnly(string date)
        {
            return $"(({date})::date)";
        }

        public override string FormatDate(string year, string month, string day)
        {
            // The parts are joined with dots to match the 'YYYY.MM.DD' pattern given to to_date.
            return $"(to_date({year} || '.' || {month} || '.' || {day}, 'YYYY.MM.DD'))";
        }

        public override string FormatDateTime(string year, string month, string day, string hour, string minute)
        {
            // Seconds and fraction are fixed at ':00.000', so the result always falls on a whole
            // minute.
            return $"(to_timestamp({year} || '-' || {month} || '-' || {day} || ' ' || {hour} || ':' || {minute} || ':00.000', 'YYYY.MM.DD HH24.MI.SS'))";
        }

        public override string FormatTrunc(string number, string digits)
        {
            // The number is cast to DECIMAL before TRUNC, so 3.789 with 1 digit gives 3.7.
            return $"(TRUNC((CAST ({number} AS DECIMAL)), {digits}))";
        }

        public override string FormatSubstring(string source, string start, string length)
        {
            return $"(SUBSTRING({source} from {start} for {length}))";
        }

        public override string FormatLeft(string value, string length)
        {
            return $"(SUBSTRING({value} from 1 for {length}))";
        }

        public override string FormatRight(string value, string length)
        {
            // The start is counted back from the end. For a 6-character value and length 2,
            // SUBSTRING starts at 6 - 2 + 1 = 5 and takes characters 5 and 6.
            return $"(SUBSTRING({value} from length({value}) - {length} + 1 for {length}))";
        }

        public override string FormatFind(string value, string substring)
        {
            // The CASE returns 0 for an empty search string, where POSITION alone would return 1.
            // Otherwise the result is the 1-based position, or 0 when the string is not found.
            return $"(CASE WHEN (LENGTH({substring}) = 0) THEN 0 ELSE POSITION({substring} in {value}) END)";
        }

        public override string FormatStDev(string aggregate)
        {
            // The _SAMP functions divide by n - 1 and the _POP functions by n, which gives sample
            // and population figures.
            return $"(STDDEV_SAMP({aggregate}))";
        }

        public override string FormatStDevP(string aggregate)
        {
            return $"(STDDEV_POP({aggregate}))";
        }

        public override string FormatVar(string aggregate)
        {
            return $"(VAR_SAMP({aggregate}))";
        }

        public override string FormatVarP(string aggregate)
        {
            return $"(VAR_POP({aggregate}))";
        }
    }
}
