using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    /// <summary>
    /// Renders data model functions as T-SQL. Each result is wrapped in parentheses so it can be
    /// nested inside larger expressions without changing precedence.
    /// </summary>
    internal sealed class MsSqlFunctionFormatter : FunctionFormatter
    {
        #region String Functions

        /// <summary>
        /// Formats a cast function for string values.
        /// </summary>
        /// <param name="value">Expression for string to be casted.</param>
        /// <param name="length">Expression for length of the cast.</param>
        /// <returns>The expression for casted value.</returns>
        public override string FormatText(string value, string length)
        {
            // NVARCHAR is used so Unicode text keeps its characters through the cast.
            return string.Format("(CAST({0} AS NVARCHAR({1})))", value, length); 
        }

        /// <summary>
        /// Formats a cast function for guid values.
        /// </summary>
        /// <param name="value">Expression for guid to be casted.</param>
        /// <returns>The expression for casted value.</returns>
        public override string FormatGuid(string value)
        {
            return string.Format("(CAST({0} AS UNIQUEIDENTIFIER))", value); 
        }

        #endregion

        #region Date Time Functions

        /// <summary>
        /// Formats a DateAdd function.
        /// </summary>
        /// <param name="interval">Expression for the interval.</param>
        /// <param name="units">Expression for the interval units.</param>
        /// <param name="datetime">Expression for the datetime to start from.</param>
        /// <returns>The expression for DateAdd function.</returns>
        public override string FormatDateAdd(string interval, string units, string datetime)
        {
            return string.Format("(DATEADD({0}, {1}, {2}))", ConvertToMsSqlInterval(interval), units, datetime);
        }

        /// <summary>
        /// Formats a DateDiff function.
        /// </summary>
        /// <param name="interval">Expression for the interval.</param>
        /// <param name="startDate">Expression for the start datetime.</param>
        /// <param name="endDate">Expression for the end datetime.</param>
        /// <returns>The expression for DateDiff function.</returns>
        public override string FormatDateDiff(string interval, string startDate, string endDate)
        {
            return string.Format("(DATEDIFF({0}, {1}, {2}))", ConvertToMsSqlInterval(interval), startDate, endDate);
        }

        private static string ConvertToMsSqlInterval(string interval)
        {
            // The interval arrives as a quoted string literal such as N'day'. DATEADD and DATEDIFF
            // need a bare datepart keyword, so the N prefix and quotes are removed: N'day' becomes
            // day.
            return interval.Replace("N'", string.Empty).Replace("'", string.Empty);
        }

        /// <summary>
        /// Returns current datetime.
        /// </summary>
        /// <returns>The expression for current datetime function.</returns>
        public override string FormatNow()
        {
            // GETDATE returns the server's local time, not the client's.
            return "(GETDATE())";
        }

        /// <summary>
        /// Returns current date.
        /// </summary>
        /// <returns>The expression for current date function.</returns>
        public override string FormatToday()
        {
            // Style 102 formats as yyyy.mm.dd, so the 10-character string holds only the date, and
            // converting it back gives midnight of today.
            return "(CONVERT(DATETIME, CONVERT(VARCHAR(10), GETDATE(), 102), 102))";
        }

        /// <summary>
        /// Formats a DAY function.
        /// </summary>
        /// <param name="date">Expression for date to extract day from.</param>
        /// <returns>The expression for day function.</returns>
        public override string FormatDay(string date)
        {
            return string.Format("(DATEPART(DAY, {0}))", date);
        }

        /// <summary>
        /// Formats a MONTH function.
        /// </summary>
        /// <param name="date">Expression for date to extract month from.</param>
        /// <returns>The expression for month function.</returns>
        public override string FormatMonth(string date)
        {
            return string.Format("(DATEPART(MONTH, {0}))", date);
        }

        /// <summary>
        /// Formats a YEAR function.
        /// </summary>
        /// <param name="date">Expression for date to extract year from.</param>
        /// <returns>The expression for year function.</returns>
        public override string FormatYear(string date)
        {
            return string.Format("(DATEPART(YEAR, {0}))", date);
        }

        /// <summary>
        /// Formats a DAYOFWEEK function.
        /// </summary>
        /// <param name="date">Expression for date to extract day of week from.</param>
        /// <returns>The expression for day of week function.</returns>
        public override string FormatDayOfWeek(string date)
        {
            // Normalizes the result so it does not depend on the session's DATEFIRST setting. With
            // DATEFIRST 7, Sunday gives (1 + 7 - 2) % 7 + 1 = 7 and Monday gives 1, so Monday is
            // always 1 and Sunday is always 7.
            return string.Format("((DATEPART(WEEKDAY, {0}) + @@DATEFIRST - 2) % 7 + 1)", date);
        }

        /// <summary>
        /// Formats a DAYOFYEAR function.
        /// </summary>
        /// <param name="date">Expression for date to extract day of year from.</param>
        /// <returns>The expression for day of year function.</returns>
        public override string FormatDayOfYear(string date)
        {
            return string.Format("(DATEPART(DAYOFYEAR, {0}))", date);
        }

        /// <summary>
        /// Formats a QUARTER function.
        /// </summary>
        /// <param name="date">Expression for date to extract quarter from.</param>
        /// <returns>The expression for quarter function.</returns>
        public override string FormatQuarter(string date)
        {
            return string.Format("(DATEPART(QUARTER, {0}))", date);
        }

        /// <summary>
        /// Formats a HOUR function.
        /// </summary>
        /// <param name="date">Expression for datetime to extract hour from.</param>
        /// <returns>The expression for hour function.</returns>
        public override string FormatHour(string date)
        {
            return string.Format("(DATEPART(HOUR, {0}))", date);
        }

        /// <summary>
        /// Formats a MINUTE function.
        /// </summary>
        /// <param name="date">Expression for datetime to extract minute from.</param>
        /// <returns>The expression for minute function.</returns>
        public override string FormatMinute(string date)
        {
            return string.Format("(DATEPART(MINUTE, {0}))", date);
        }

        /// <summary>
        /// Formats a SECOND function.
        /// </summary>
        /// <param name="date">Expression for datetime to extract second from.</param>
        /// <returns>The expression for second function.</returns>
        public override string FormatSecond(string date)
        {
            return string.Format("(DATEPART(SECOND, {0}))", date);
        }

        /// <summary>
        /// Formats a DATE function to extract the date information from datetime.
        /// </summary>
        /// <param name="date">Expression for datetime to extract date from.</param>
        /// <returns>The expression for date function.</returns>
        public override string FormatDateOnly(string date)
        {
            // Truncates the time part: CHAR(10) in style 102 keeps yyyy.mm.dd, and converting back
            // yields midnight.
            return string.Format("(CONVERT(DATETIME, CONVERT(CHAR(10), {0}, 102), 102))", date);
        }

        /// <summary>
        /// Formats a DATE function to construct the date.
        /// </summary>
        /// <param name="year">Expression for the year.</param>
        /// <param name="month">Expression for the month.</param>
        /// <param name="day">Expression for the day.</param>
        /// <returns>The expression for date function.</returns>
        public override string FormatDate(string year, string month, string day)
        {
            // Builds a yyyy.m.d string and parses it with style 102, so the result does not depend
            // on the session's language or date format.
            return string.Format("(CONVERT(DATETIME, CAST({0} AS VARCHAR(4)) + '.' + CAST({1} AS VARCHAR(2)) + '.' + CAST({2} AS VARCHAR(2)), 102))", year, month, day);
        }

        /// <summary>
        /// Formats a DATETIME function.
        /// </summary>
        /// <param name="year">Expression for the year.</param>
        /// <param name="month">Expression for the month.</param>
        /// <param name="day">Expression for the day.</param>
        /// <param name="hour">Expression for the hour.</param>
        /// <param name="minute">Expression for the minute.</param>
        /// <returns>The expression for datetime function.</returns>
        public override string FormatDateTime(string year, string month, string day, string hour, string minute)
        {
            // Builds a yyyy-m-d h:m:00.000 string parsed with style 121; seconds and milliseconds
            // are always zero.
            return string.Format("(CONVERT(DATETIME, CAST({0} AS VARCHAR(4)) + '-' + CAST({1} AS VARCHAR(2)) + '-' + CAST({2} AS VARCHAR(2)) + ' ' + CAST({3} AS VARCHAR(2)) + ':' + CAST({4} AS VARCHAR(2)) + ':00.000', 121))", new object[] { year, month, day, hour, minute });
        }
        #endregion

        #region Numeric Functions

        /// <summary>
        /// Formats a POWER function.
        /// </summary>
        /// <param name="number1">Expression for power base.</param>
        /// <param name="number2">Expression for power exponent.</param>
        /// <returns>The expression for power function.</returns>
        public override string FormatPower(string number1, string number2)
        {
            // The base is cast to DECIMAL(28,8) because POWER returns the base's type, so an
            // integer base would otherwise give an integer result, such as POWER(2, -1) = 0.
            return string.Format("(POWER(CAST({0} AS DECIMAL(28,8)), {1}))", number1, number2);
        }

        /// <summary>
        /// Formats a TRUNC function.
        /// </summary>
        /// <param name="number">Expression for number to be truncated.</param>
        /// <param name="digits">Expression for amount of digits after decimal point.</param>
        /// <returns>The expression for truncated value.</returns>
        public override string FormatTrunc(string number, string digits)
        {
            // A nonzero third argument makes ROUND truncate instead of round, for example
            // ROUND(2.567, 2, 1) = 2.560.
            return string.Format("(ROUND({0}, {1}, 1))", number, digits);
        }

        #endregion
        #region Miscellaneous Functions

        /// <summary>
        /// Formats a concentation function.
        /// </summary>
        /// <param name="value1">First string.</param>
        /// <param name="value2">String to be concetated.</param>
        /// <returns>The concatenated string.</returns>
        public override string FormatConcat(string value1, string value2)
        {
            // The + operator concatenates only when both sides are strings, and if either side is
            // NULL the result is NULL.
            return string.Format("({0} + {1})", value1, value2);
        }

        /// <summary>
        /// Formats a LENGTH function.
        /// </summary>
        /// <param name="value">Evaluated string.</param>
        /// <returns>The the length of string.</returns>
        public override string FormatLength(string value)
        {
            // LEN ignores trailing spaces, so 'ab  ' has length 2.
            return string.Format("(LEN({0}))", value);
        }
        #endregion

        #region Aggregate functions
        
        /// <summary>
        /// Formats a StDev aggregation function.
        /// </summary>
        /// <param name="aggregate">The aggregation expression.</param>
        /// <returns>The expression for StDev function.</returns>
        public override string FormatStDev(string aggregate)
        {
            return string.Format("(STDEV({0}))", aggregate);
        }

        /// <summary>
        /// Formats a StDevP aggregation function.
        /// </summary>
        /// <param name="aggregate">The aggregation expression.</param>
        /// <returns>The expression for StDevP function.</returns>
        public override string FormatStDevP(string aggregate)
        {
            return string.Format("(STDEVP({0}))", aggregate);
        }

        /// <summary>
        /// Formats a Var aggregation function.
        /// </summary>
        /// <param name="aggregate">The aggregation expression.</param>
        /// <returns>The expression for Var function.</returns>
        public override string FormatVar(string aggregate)
        {
            return string.Format("(VAR({0}))", aggregate);
        }

        /// <summary>
        /// Formats a VarP aggregation function.
        /// </summary>
        /// <param name="aggregate">The aggregation expression.</param>
        /// <returns>The expression for VarP function.</returns>
        public override string FormatVarP(string aggregate)
        {
            return string.Format("(VARP({0}))", aggregate);
        }
        #endregion
    }
}
