/*
 * Adapts the generic data-model layer to MySQL. The factory hands out MySQL syntax, statistics and
 * schema providers plus the ADO.NET provider factory. The function formatter turns abstract
 * function calls into MySQL SQL fragments by inserting already-rendered argument expressions into
 * fixed templates. The literal formatter adds MySQL backslash and backtick escaping on top of the
 * base string quoting.
 */
using System;
using System.Data.Common;
using System.Globalization;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using MySql.Data.MySqlClient;

namespace QuaveRen.DataModel.DataProviders.MySQL
{
    public sealed class MySqlDataProviderFactory : DataProviderFactory
    {
        #region DataProviderFactory

        /// <summary>
        /// Fixed provider identifier this factory reports through the base class.
        /// </summary>
        public override string Name => "MYSQL";

        #endregion

        #region Relational Model

        public override SyntaxProvider CreateSyntaxProvider()
        {
            return new MySqlSyntaxProvider();
        }

        public override StatisticsProvider CreateStatisticsProvider()
        {
            // Each call builds a new syntax provider for the statistics provider, so it shares no
            // syntax provider instance with other callers.
            return new MySqlStatisticsProvider(CreateSyntaxProvider());
        }

        public override SchemaProvider CreateSchemaProvider()
        {
            return new MySqlSchemaProvider();
        }

        #endregion

        #region .NET Factory

        public override DbProviderFactory CreateDbProviderFactory()
        {
            // Returns the client library's shared singleton rather than creating a new factory.
            return MySqlClientFactory.Instance;
        }

        #endregion
    }

    /// <summary>
    /// Each method returns its SQL wrapped in outer parentheses, so the fragment can be embedded in
    /// a larger expression without precedence surprises. Arguments are inserted verbatim and must
    /// already be valid SQL expressions.
    /// </summary>
    internal sealed class MySqlFunctionFormatter : FunctionFormatter
    {
        public override string FormatGuid(string value)
        {
            return string.Format("(CAST({0} AS CHAR(36)))", value);
        }

        public override string FormatInt(string value)
        {
            return string.Format("(CAST({0} AS SIGNED))", value);
        }

        public override string FormatFloat(string value)
        {
            return string.Format("(CAST({0} AS DECIMAL))", value);
        }

        public override string FormatDateAdd(string interval, string units, string datetime)
        {
            // MySQL wants the unit as a bare keyword after the amount. For example, interval
            // "N'DAY'", units "3" and datetime "d" give "(DATE_ADD(d, INTERVAL 3 DAY))".
            return string.Format("(DATE_ADD({0}, INTERVAL {1} {2}))", datetime, units, ConvertToMySqlInterval(interval));
        }

        public override string FormatDateDiff(string interval, string startDate, string endDate)
        {
            // TIMESTAMPDIFF(unit, start, end) counts whole units from start to end, so it is
            // negative when endDate is earlier.
            return string.Format("(TIMESTAMPDIFF({0}, {1}, {2}))", ConvertToMySqlInterval(interval), startDate, endDate);
        }

        private static string ConvertToMySqlInterval(string interval)
        {
            // Strips the N' prefix before removing the remaining quotes. "N'MONTH'" becomes
            // "MONTH'" and then "MONTH". Removing the quotes first would leave "NMONTH".
            return interval.Replace("N'", string.Empty).Replace("'", string.Empty);
        }

        public override string FormatNow()
        {
            return "(NOW())";
        }

        public override string FormatToday()
        {
            return "(DATE(NOW()))";
        }

        public override string FormatDay(string date)
        {
            return string.Format("(DAY({0}))", date);
        }

        public override string FormatMonth(string date)
        {
            return string.Format("(MONTH({0}))", date);
        }

        public override string FormatYear(string date)
        {
            return string.Format("(YEAR({0}))", date);
        }

        public override string FormatDayOfWeek(string date)
        {
            // WEEKDAY gives 0 for Monday through 6 for Sunday, so adding 1 yields 1 (Monday)
            // through 7 (Sunday).
            return string.Format("(WEEKDAY({0}) + 1)", date);
        }

        public override string FormatDayOfYear(string date)
        {
            return string.Format("(DAYOFYEAR({0}))", date);
        }

        public override string FormatQuarter(string date)
        {
            return string.Format("(QUARTER({0}))", date);
        }

        public override string FormatHour(string date)
        {
            return string.Format("(HOUR({0}))", date);
        }

        public override string FormatMinute(string date)
        {
            return string.Format("(MINUTE({0}))", date);
        }

        public override string FormatSecond(string date)
        {
            return string.Format("(SECOND({0}))", date);
        }

        public override string FormatDateOnly(string date)
        {
            return string.Format("(DATE({0}))", date);
        }

        public override string FormatDate(string year, string month, string day)
        {
            // Joins the parts as comma-separated text and parses it back with a matching format.
            // The year is cast to four characters.
            return string.Format("(STR_TO_DATE(CONCAT_WS(',', CAST({0} AS CHAR(4)), CAST({1} AS CHAR), CAST({2} AS CHAR)), '%Y,%m,%d'))", year, month, day);
        }

        public override string FormatDateTime(string year, string month, string day, string hour, string minute)
        {
            return string.Format("(STR_TO_DATE(CONCAT_WS(',', CAST({0} AS CHAR(4)), CAST({1} AS CHAR), CAST({2} AS CHAR), CAST({3} AS CHAR), CAST({4} AS CHAR)), '%Y,%m,%d,%H,%i'))", year, month, day, hour, minute);
        }

        public override string FormatConcat(string value1, string value2)
        {
            return string.Format("(CONCAT({0}, {1}))", value1, value2);
        }

        public override string FormatSubstring(string source, string start, string length)
        {
            return string.Format("(SUBSTR({0}, {1}, {2}))", source, start, length);
        }

        public override string FormatFind(string value, string substring)
        {
            // The substring becomes {0} and the value {1}, so INSTR receives (value, substring)
            // and returns a 1-based position, or 0 if the substring is absent. An empty substring
            // is forced to 0 because INSTR would otherwise report position 1.
            return string.Format("(CASE WHEN (LENGTH({0}) = 0) THEN 0 ELSE INSTR({1}, {0}) END)", substring, value);
        }

        public override string FormatStDev(string aggregate)
        {
            // The _SAMP functions divide by n−1 (sample), while the _POP variants below divide by
            // n (population).
            return string.Format("(STDDEV_SAMP({0}))", aggregate);
        }

        public override string FormatStDevP(string aggregate)
        {
            return string.Format("(STDDEV_POP({0}))", aggregate);
        }

        public override string FormatVar(string aggregate)
        {
            return string.Format("(VAR_SAMP({0}))", aggregate);
        }

        public override string FormatVarP(string aggregate)
        {
            return string.Format("(VAR_POP({0}))", aggregate);
        }
    }

    internal sealed class MySqlLiteralFormatter : LiteralFormatter
    {
        protected override string FormatInteger(object value)
        {
            // Invariant culture keeps the digits and sign independent of the current thread
            // culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture); ;
        }

        protected override string FormatString(string value)
        {
            // Backslashes are doubled before backticks are escaped, so the backslash added in
            // front of a backtick is not doubled again. For example, a`b becomes a\`b.
            return base.FormatString(value).Replace(@"\", @"\\").Replace("`", @"\`");
        }
    }
}
