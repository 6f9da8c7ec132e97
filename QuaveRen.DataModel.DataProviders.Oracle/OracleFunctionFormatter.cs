/*
 * Turns the model's functions into Oracle SQL text. Each method receives operands that are already
 * SQL strings and splices them into an Oracle expression wrapped in parentheses, so the result can
 * be nested inside larger expressions without precedence changes. Date arithmetic relies on Oracle
 * DATE values counting in days, so smaller units become fractions of a day. Equality tests against
 * the literal N'' are rewritten, because Oracle treats an empty string as NULL.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.Oracle
{
	internal sealed class OracleFunctionFormatter : FunctionFormatter
	{
		#region Conversion Functions

		public override string FormatText(string value, string length)
		{
			return string.Format("(CAST({0} AS VARCHAR2({1})))", value, length);
		}

        public override string FormatBinary(string value)
		{
			return string.Format("(utl_raw.cast_to_raw({0}))", value);
		}

		#endregion

		#region Date and Time Functions

		public override string FormatDateAdd(string interval, string units, string datetime)
		{
			// The interval arrives as a SQL string literal, so the quote marks and N prefix are
			// stripped before matching in upper case. For example, N'Quarter' with units 2 and
			// datetime d gives (ADD_MONTHS(d, (3 * 2))).
			interval = interval.Replace("N'", string.Empty).Replace("'", string.Empty);

			switch (interval.ToUpper())
			{
				case "YEAR":
					return string.Format("(ADD_MONTHS({0}, (12 * {1})))", datetime, units);
				case "QUARTER":
					return string.Format("(ADD_MONTHS({0}, (3 * {1})))", datetime, units);
				case "MONTH":
					return string.Format("(ADD_MONTHS({0}, {1}))", datetime, units);
				case "WEEK":
					return string.Format("({0} + (7 * {1}))", datetime, units);
				case "DAYOFYEAR":
				case "WEEKDAY":
				case "DAY":
                    return string.Format("({0} + {1})", datetime, units);
				case "HOUR":
					// Adding a number to a DATE adds days, so hours are divided by 24. Minutes,
					// seconds and milliseconds follow the same rule with larger divisors.
					return string.Format("({0} + ({1} / 24))", datetime, units);
				case "MINUTE":
					return string.Format("({0} + ({1} / (24 * 60)))", datetime, units);
				case "SECOND":
					return string.Format("({0} + ({1} / (24 * 60 * 60)))", datetime, units);
				case "MILLISECOND":
					return string.Format("({0} + ({1} / (24 * 60 * 60 * 1000)))", datetime, units);
				default:
					// An unknown interval falls back to adding whole days.
					return string.Format("({0} + {1})", datetime, units); 
			}
		}

		public override string FormatDateDiff(string interval, string startDate, string endDate)
		{
			// The interval is cleaned up the same way as in FormatDateAdd. The end date comes
			// first in each expression, so a later end date gives a positive result.
			interval = interval.Replace("N'", string.Empty).Replace("'", string.Empty);

			switch (interval.ToUpper())
			{
				case "YEAR":
					// MONTHS_BETWEEN can return a fraction and the division is not cast, so 18
					// months between the dates gives 1.5 years.
					return string.Format("(MONTHS_BETWEEN({0}, {1}) / 12)", endDate, startDate);
				case "QUARTER":
					return string.Format("(MONTHS_BETWEEN({0}, {1}) / 3)", endDate, startDate);
				case "MONTH":
					return string.Format("(MONTHS_BETWEEN({0}, {1}))", endDate, startDate);
				case "WEEK":
					// Subtracting two DATEs yields days, which are divided or multiplied into the
					// requested unit and then cast to INTEGER.
					return string.Format("(CAST((({0} - {1}) / 7) AS INTEGER))", endDate, startDate);
				case "DAYOFYEAR":
				case "WEEKDAY":
				case "DAY":
					return string.Format("(CAST(({0} - {1}) AS INTEGER))", endDate, startDate);
				case "HOUR":
					return string.Format("(CAST((({0} - {1}) * 24) AS INTEGER))", endDate, startDate);
				case "MINUTE":
					return string.Format("(CAST((({0} - {1}) * 24 * 60) AS INTEGER))", endDate, startDate);
				case "SECOND":
					return string.Format("(CAST((({0} - {1}) * 24 * 60 * 60) AS INTEGER))", endDate, startDate);
				case "MILLISECOND":
					return string.Format("(CAST((({0} - {1}) * 24 * 60 * 60 * 1000) AS INTEGER))", endDate, startDate);
				default:
					return string.Format("(CAST(({0} - {1}) AS INTEGER))", endDate, startDate);
			}
		}

		public override string FormatNow()
		{
			return "(SYSDATE)";
		}

		public override string FormatToday()
		{
			// Printing SYSDATE to a day-month-year string and parsing it back drops the time of
			// day. FormatDateOnly uses the same round trip.
			return "(TO_DATE(TO_CHAR(SYSDATE, 'DD-MM-YYYY'), 'DD-MM-YYYY'))";
		}

		public override string FormatDay(string date)
		{
			return string.Format("(EXTRACT(DAY FROM {0}))", date);
		}

		public override string FormatMonth(string date)
		{
			return string.Format("(EXTRACT(MONTH FROM {0}))", date);
		}

		public override string FormatYear(string date)
		{
			return string.Format("(EXTRACT(YEAR FROM {0}))", date);
		}

		public override string FormatDayOfWeek(string date)
		{
			// Days since the Monday of the date's ISO week ('IW', which no NLS setting moves), plus
			// 1: Monday gives 1 and Sunday 7, as in the other providers.
			return string.Format("(TRUNC({0}) - TRUNC({0}, 'IW') + 1)", date);
		}

		public override string FormatDayOfYear(string date)
		{
			// The 'DDD' mask gives the day of the year, from 1 to 366.
			return string.Format("(CAST(TO_CHAR({0}, 'DDD') AS INTEGER))", date);
		}

		public override string FormatQuarter(string date)
		{
			// Months 1 to 3 give (0..2)/3, which truncates to 0, so quarter 1. Month 12 gives 11/3
			// = 3.67, which truncates to 3, so quarter 4.
			return string.Format("(TRUNC ((EXTRACT(MONTH FROM {0}) - 1) / 3 ) + 1)", date);
		}

		public override string FormatHour(string date)
		{
			return string.Format("(CAST(TO_CHAR({0}, 'HH24') AS INTEGER))", date);
		}

		public override string FormatMinute(string date)
		{
			return string.Format("(CAST(TO_CHAR({0}, 'MI') AS INTEGER))", date);
		}

		public override string FormatSecond(string date)
		{
			return string.Format("(CAST(TO_CHAR({0}, 'SS') AS INTEGER))", date);
		}
		
		public override string FormatDateOnly(string date)
		{
			return string.Format("(TO_DATE(TO_CHAR({0}, 'DD-MM-YYYY'), 'DD-MM-YYYY'))", date);
		}

		public override string FormatDate(string year, string month, string day)
		{
			// The parts are joined as day-month-year to match the 'DD-MM-YYYY' mask. For example,
			// day 5 and month 3 give '5-3-' followed by the year.
			return string.Format("(TO_DATE(CAST({2} AS VARCHAR(2))||'-'||CAST({1} AS VARCHAR(2))||'-'||CAST({0} AS VARCHAR(4)), 'DD-MM-YYYY'))", year, month, day);
		}

		public override string FormatDateTime(string year, string month, string day, string hour, string minute)
		{
			// No seconds operand is taken, so the built value is precise only to the minute.
			return string.Format("(TO_DATE(CAST({2} AS VARCHAR(2))||'-'||CAST({1} AS VARCHAR(2))||'-'||CAST({0} AS VARCHAR(4))||' '||CAST({3} AS VARCHAR(2))||':'||CAST({4} AS VARCHAR(2)), 'DD-MM-YYYY HH24:MI'))", year, month, day, hour, minute);
		}

		#endregion

		#region Numeric Functions

		public override string FormatMod(string number, string divisor)
		{
			return string.Format("(MOD({0}, {1}))", number, divisor);
		}

		public override string FormatTrunc(string number, string digits)
		{
			return string.Format("(TRUNC({0}, {1}))", number, digits);
		}

		#endregion

		#region String and Binary Functions

		public override string FormatConcat(string value1, string value2)
		{
			return string.Format("(CONCAT({0}, {1}))", value1, value2);
		}

		public override string FormatSubstring(string source, string start, string length)
		{
			return string.Format("(SUBSTR({0}, {1}, {2}))", source, start, length);
		}

		public override string FormatLeft(string value, string length)
		{
			return string.Format("(SUBSTR({0}, 1, {1}))", value, length);
		}

		public override string FormatRight(string value, string length)
		{
			// The start is counted back from the end: a value of length 10 and a length of 3 give
			// start 8, returning characters 8 to 10.
			return string.Format("(SUBSTR({0}, LENGTH({0}) - {1} + 1, {1}))", value, length);
		}

		public override string FormatLeftTrim(string value)
		{
			// An explicit set of ' ' trims only spaces, and FormatRightTrim does the same at the
			// other end.
			return string.Format("(LTRIM({0}, ' '))", value);
		}

		public override string FormatRightTrim(string value)
		{
			return string.Format("(RTRIM({0}, ' '))", value);
		}

		public override string FormatFind(string value, string substring)
		{
			// INSTR gives a 1-based position, or 0 when the substring is absent. The CASE returns
			// 0 instead of NULL when the substring is NULL.
			return string.Format("(CASE WHEN ({1} is NULL) THEN 0 ELSE (INSTR({0}, {1})) END)", value, substring);
		}

		#endregion

		#region Aggregate Functions
		
		public override string FormatStDev(string aggregate)
		{
			// STDDEV and VARIANCE are the sample forms, and the P variants map to Oracle's
			// population functions STDDEV_POP and VAR_POP.
			return string.Format("(STDDEV({0}))", aggregate);
		}
		
		public override string FormatStDevP(string aggregate)
		{
			return string.Format("(STDDEV_POP({0}))", aggregate);
		}

		public override string FormatVar(string aggregate)
		{
			return string.Format("(VARIANCE({0}))", aggregate);
		}

		public override string FormatVarP(string aggregate)
		{
			return string.Format("(VAR_POP({0}))", aggregate);
		}
  
        #endregion

        public override string FormatEqualTo(string leftExpression, string rightExpression)
        {
            // Only the literal N'' (matched in any case) is rewritten; any other right-hand side
            // uses the base comparison.
            if (!rightExpression.Equals("N''", StringComparison.InvariantCultureIgnoreCase))
                return base.FormatEqualTo(leftExpression, rightExpression);

            // Produces the base length expression compared with 0, ORed with the plain comparison
            // against N''.
            return
                FormatOr(base.FormatEqualTo(FormatLength(leftExpression), "0"),
                    base.FormatEqualTo(leftExpression, rightExpression));
        }

        public override string FormatNotEqualTo(string leftExpression, string rightExpression)
        {
            if (!rightExpression.Equals("N''", StringComparison.InvariantCultureIgnoreCase))
                return base.FormatNotEqualTo(leftExpression, rightExpression);

            // For inequality with N'', the length test and the plain comparison are ORed together
            // with an IS NULL test on the left expression.
            return
                FormatOr(
                    FormatOr(base.FormatNotEqualTo(FormatLength(leftExpression), "0"),
                        base.FormatNotEqualTo(leftExpression, rightExpression)), string.Format("{0} IS NULL",leftExpression));
        }
    }
}
