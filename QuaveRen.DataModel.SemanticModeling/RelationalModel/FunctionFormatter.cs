using System;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
    #region FunctionFormatter
    /// <summary>
    /// Provides logic to map semantic representation of function calls to specific database representation.
    /// </summary>
    public abstract class FunctionFormatter
    {
        #region date operations
        /// <summary>
        /// Formats inserting date interval to the date time.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="units">The number of intervals.</param>
        /// <param name="datetime">The datetime.</param>
        public abstract string FormatDateAdd(string interval, string units, string datetime);

        /// <summary>
        /// Formats calculating of difference between two dates.
        /// </summary>
        /// <param name="interval">The units of difference.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        public abstract string FormatDateDiff(string interval, string startDate, string endDate);

        /// <summary>
        /// Formats getting the current date and time of the database server.
        /// </summary>
        public abstract string FormatNow();

        /// <summary>
        /// Formats getting day portion of the date.
        /// </summary>
        /// <param name="date">The date.</param>
        public abstract string FormatDay(string date);

        /// <summary>
        /// Formats getting month portion of the date.
        /// </summary>
        /// <param name="date">The date.</param>
        public abstract string FormatMonth(string date);
        
        /// <summary>
        /// Formats getting year portion of the date..
        /// </summary>
        /// <param name="date">The date.</param>
        public abstract string FormatYear(string date);

        /// <summary>
        /// Formats getting day of week of the date.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        public abstract string FormatDayOfWeek(string date);

        /// <summary>
        /// Formats getting day of year of the date.
        /// </summary>
        /// <param name="date"></param>
        public abstract string FormatDayOfYear(string date);

        /// <summary>
        /// Formats formats getting quarter portion of the date.
        /// </summary>
        /// <param name="date"></param>
        public abstract string FormatQuarter(string date);

        /// <summary>
        /// Formats getting hour portion of the time.
        /// </summary>
        /// <param name="date"></param>
        public abstract string FormatHour(string date);

        /// <summary>
        /// Formats getting minute portion of the time.
        /// </summary>
        /// <param name="date"></param>
        public abstract string FormatMinute(string date);

        /// <summary>
        /// Formats getting second portion of the time.
        /// </summary>
        /// <param name="date"></param>
        public abstract string FormatSecond(string date);

        /// <summary>
        /// Formats getting date  by a three values.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="month">The month.</param>
        /// <param name="day">The day.</param>
        public abstract string FormatDate(string year, string month, string day);

        /// <summary>
        /// Formats getting the date from a datetime.
        /// </summary>
        /// <param name="date">The date.</param>
        public abstract string FormatDateOnly(string date);

        /// <summary>
        /// Formats getting datetime from five values.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="month">The month.</param>
        /// <param name="day">The day.</param>
        /// <param name="hour">The hour.</param>
        /// <param name="minute">The minute.</param>
        public abstract string FormatDateTime(string year, string month, string day, string hour, string minute);

        /// <summary>
        /// Formats getting the current date.
        /// </summary>
        public abstract string FormatToday();

        /// <summary>
        /// Formats calculating week number from the date.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <param name="firstDayOfWeek">The first day of week.</param>
        /// <returns></returns>
        /// <remarks><para>Week 1 is selected using the following algorithm. 
        /// <list type="number">
        /// <item><description>Determine the first day of the week.</description></item>
        /// <item><description>Starting on the first day of the week, locate the first occurence of the day of the year.
        /// The week with this day is week 1 of the year.</description></item>
        /// <item><description>If a week has less than seven days, it is week 53. The first seven of these
        /// days (if any) are the last week of the current year. The remaining days are week 1 of the next year.
        /// </description></item></list></para>
        /// <para>The expression below works almost all of the time. An extra hueristic needs to be applied to determine
        /// when week 1 of the following year should have less that seven days. This happens when the week spans
        /// two years, but has more than four days in the current year. The rule for calculating week 53 of the
        /// current year is (in sql server) is below:
        /// <code>
        /// CASE 
        /// WHEN DATEDIFF(dd, CONVERT(DATETIME, '12/' + DATEPART(dd, @date) + '/' + DATEPART(yyyy, @date)), @date) &lt;= @diff THEN
        /// CONVERT(INT,DATEPART(ww, DATEADD(dd, 8 - DATEDIFF(dd,0,  CAST(DATEPART(yyyy, @date) as char) + '-01-01'), @date)))
        /// ELSE 1 + FLOOR((DATEPART(dy, @date) - 1 + ((DATEPART(weekday, CAST(DATEPART(yyyy, @date) as char) + '-01-01') - DATEPART(weekday, 0) + 7) % 7)) / 7)
        /// END
        /// </code></para></remarks>
        public virtual string FormatWeek(string date, DayOfWeek firstDayOfWeek)
        {
            // Day of week of 1 January is shifted by the first day of week, kept non-negative by
            // adding 7 and taken mod 7, then added to day of year minus 1 and divided by 7.
            // Example: 1 January on weekday 3 with first day 1 gives offset 2, so day 10 yields 1
            // + trunc((9 + 2) / 7) = 2.
            return string.Format("(1 + {0})", 
                FormatTrunc(FormatDivide(
                    string.Format("({0} - 1 + {1})", FormatDayOfYear(date),
                        FormatMod(string.Format("({0} - {1} + 7)",
                            FormatDayOfWeek(FormatDateTime(FormatYear(date), "01", "01", "00", "00")),
                            (int)firstDayOfWeek),
                            "7")),
                    "7"),
                "0"));
        }
        #endregion

        #region numeric and logical operations
        /// <summary>
        /// Formats a conditional expression that selects one of two expressions.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="trueExpression">The expression used when the condition is true.</param>
        /// <param name="falseExpression">The expression used when the condition is false.</param>
        public virtual string FormatIf(string condition, string trueExpression, string falseExpression)
        {
            // Every formatter wraps its output in parentheses so nested calls can be combined
            // without relying on operator precedence.
            return string.Format("(CASE WHEN {0} THEN {1} ELSE {2} END)", condition, trueExpression, falseExpression);
        }

        /// <summary>
        /// Formats checking whether an item belongs to a set of values.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="set">The set of values.</param>
        public virtual string FormatIn(string item, string set)
        {
            // The set is inserted as given and must already be a comma-separated list; an empty
            // set produces "IN ()".
            return string.Format("({0} IN ({1}))", item, set);
        }

        /// <summary>
        /// Formats a logical summation of two expressions.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatAnd(string leftExpression, string rightExpression)
        {
            return string.Format("({0} AND {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats a logical or of two expressions.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatOr(string leftExpression, string rightExpression)
        {
            return string.Format("({0} OR {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats a logical negation of an expressions input.
        /// </summary>
        /// <param name="expr">The expression.</param>
        public virtual string FormatNot(string expr)
        {
            return string.Format("(NOT {0})", expr);
        }

        /// <summary>
        /// Formats a module of the input numeric valaues.
        /// </summary>
        /// <param name="number">Divided number.</param>
        /// <param name="divisor">Divisor.</param>
        public virtual string FormatMod(string number, string divisor)
        {
            // Both operands are inserted as raw SQL text; nothing here quotes or checks them.
            return string.Format("({0} % {1})", number, divisor);
        }

        /// <summary>
        /// Formats caluculating integral part of a number without digits after dot.
        /// </summary>
        /// <param name="number">Number.</param>
        /// <param name="digits">The number of digits after dot.</param>
        public virtual string FormatTrunc(string number, string digits)
        {
            // Truncation here takes the digit count as its second argument, as FormatWeek relies
            // on with "0".
            return string.Format("(TRUNCATE({0}, {1}))", number, digits);
        }

        /// <summary>
        /// Formats rounding of a numeric expression to a given length.
        /// </summary>
        /// <param name="number">Number.</param>
        /// <param name="digits">THe number of digits.</param>
        public virtual string FormatRound(string number, string digits)
        {
            return string.Format("(ROUND({0}, {1}))", number, digits);
        }

        /// <summary>
        /// Formats an addition of two numbers.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatAdd(string leftExpression, string rightExpression)
        {
            return string.Format("({0} + {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats a subtraction of two numbers.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatSubtract(string leftExpression, string rightExpression)
        {
            return string.Format("({0} - {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats a multiplication of two numbers.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatMultiply(string leftExpression, string rightExpression)
        {
            return string.Format("({0} * {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats a division of one numeric expression by the other.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatDivide(string leftExpression, string rightExpression)
        {
            return string.Format("({0} / {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats equality comparison.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatEqualTo(string leftExpression, string rightExpression)
        {
            return string.Format("({0} = {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats greater than comparison.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatGreaterThan(string leftExpression, string rightExpression)
        {
            return string.Format("({0} > {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats greater than equal comparison.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatGreaterThanOrEqual(string leftExpression, string rightExpression)
        {
            return string.Format("({0} >= {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats less than comparison.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatLessThan(string leftExpression, string rightExpression)
        {
            return string.Format("({0} < {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats less than equal comparison.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatLessThanOrEqualTo(string leftExpression, string rightExpression)
        {
            return string.Format("({0} <= {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats not equal comparison.
        /// </summary>
        /// <param name="leftExpression">The left expression.</param>
        /// <param name="rightExpression">The right expression.</param>
        public virtual string FormatNotEqualTo(string leftExpression, string rightExpression)
        {
            return string.Format("({0} <> {1})", leftExpression, rightExpression);
        }

        /// <summary>
        /// Formats a numeric negation of the input numeric expression.
        /// </summary>
        /// <param name="expr">The expression being negated.</param>
        public virtual string FormatNegate(string expr)
        {
            // The operand gets its own parentheses so a leading minus in the input does not form
            // "--", which would start a SQL comment.
            return string.Format("(-({0}))", expr);
        }

        /// <summary>
        /// Formats raising a given number to a given power.
        /// </summary>
        /// <param name="number1">The first number.</param>
        /// <param name="number2">The second number.</param>
        public virtual string FormatPower(string number1, string number2)
        {
            return string.Format("(POWER({0}, {1}))", number1, number2);
        }

        /// <summary>
        /// Formats the result of inclusive comparison of an expression to a given range.
        /// </summary>
        /// <param name="expression">Being evaluated.</param>
        /// <param name="value1">The result is True when expression is greater or equal to this values and less or equal to the value2.</param>
        /// <param name="value2">The result is True when expression is greater or equal to the value1 and less or equal this values.</param>
        public virtual string FormatBetween(string expression, string value1, string value2)
        {
            return string.Format("({0} BETWEEN {1} AND {2})", expression, value1, value2);
        }
        #endregion

        #region type conversions
        /// <summary>
        /// Formats the return value that is the result of casting an expression to Int32.
        /// </summary>
        /// <param name="value">The expression to cast.</param>
        public virtual string FormatInt(string value)
        {
            return string.Format("(CAST({0} AS INT))", value);
        }

        /// <summary>
        /// Formats the return value that is the result of casting an expression to System.Decimal.
        /// </summary>
        /// <param name="value">The expression to cast.</param>
        public virtual string FormatDecimal(string value)
        {
            // Precision 28 and scale 8 are fixed here; values with more than 20 integral digits
            // fail or overflow in the cast.
            return string.Format("(CAST({0} AS DECIMAL(28,8)))", value);
        }

        /// <summary>
        /// Formats the return value that is the result of casting an expression to Double.
        /// </summary>
        /// <param name="value">The expression to cast.</param>
        public virtual string FormatFloat(string value)
        {
            return string.Format("(CAST({0} AS FLOAT))", value);
        }

        /// <summary>
        /// Converts an expression of any type to a char type.
        /// </summary>
        /// <param name="value">The expression to cast.</param>
        /// <param name="length">The length; not used by the default implementation.</param>
        public virtual string FormatText(string value, string length)
        {
            // The length argument is ignored, so the cast uses the database default length for
            // CHAR.
            return string.Format("(CAST({0} AS CHAR))", value);
        }

        /// <summary>
        /// Formats the the result of casting an expression to System.Guid.Empty.
        /// </summary>
        /// <param name="value">The expression to cast.</param>
        public virtual string FormatGuid(string value)
        {
            // 36 characters is the length of a Guid in its hyphenated text form.
            return string.Format("(CAST({0} AS VARCHAR(36)))", value);
        }

        /// <summary>
        /// Converts a value to binary value. 
        /// </summary>
        /// <param name="item">Item.</param>
        /// <returns></returns>
        public virtual string FormatBinary(string item)
        {
            return string.Format("(CAST({0} AS BINARY(16)))", item);
        }

        #endregion

        #region string functions
        /// <summary>
        /// Concaternates two strings.
        /// </summary>
        /// <param name="value1">First string/</param>
        /// <param name="value2">Second string.</param>
        public virtual string FormatConcat(string value1, string value2)
        {
            // Unlike the other formatters the result has no outer parentheses, so callers that
            // combine it with other operators must add them.
            return string.Format("{0} || {1}", value1, value2);
        }

        /// <summary>
        /// Formats calculation of length of a string expression.
        /// </summary>
        /// <param name="value">length of this value will calculated.</param>
        public virtual string FormatLength(string value)
        {
            return string.Format("(LENGTH({0}))", value);
        }

        /// <summary>
        /// Formats return of a substring from a string expression.
        /// </summary>
        /// <param name="source">Source string.</param>
        /// <param name="start">Starting position of the substring.</param>
        /// <param name="length">Length of a substring.</param>
        public virtual string FormatSubstring(string source, string start, string length)
        {
            return string.Format("(SUBSTRING({0}, {1}, {2}))", source, start, length);
        }

        /// <summary>
        /// Formats return of a substring from a string left side of that string.
        /// </summary>
        /// <param name="value">An expression.</param>
        /// <param name="length">Number of characters to be returned from left side.</param>
        public virtual string FormatLeft(string value, string length)
        {
            return string.Format("(LEFT({0}, {1}))", value, length);
        }

        /// <summary>
        /// Formats return of a substring from a string right side of that string.
        /// </summary>
        /// <param name="value">An expression.</param>
        /// <param name="length">Number of characters to be returned from right side.</param>
        public virtual string FormatRight(string value, string length)
        {
            return string.Format("(RIGHT({0}, {1}))", value, length);
        }

        /// <summary>
        /// Converts input expression to upper case.
        /// </summary>
        /// <param name="value">To be Uppercased.</param>
        public virtual string FormatUpper(string value)
        {
            return string.Format("(UPPER({0}))", value);
        }
        /// <summary>
        /// Converts input expression to lower case.
        /// </summary>
        /// <param name="value">To be lowercased.</param>
        public virtual string FormatLower(string value)
        {
            return string.Format("(LOWER({0}))", value);
        }

        /// <summary>
        /// Formats removing of spaces from the left side of input expression.
        /// </summary>
        /// <param name="value">Trim left.</param>
        public virtual string FormatLeftTrim(string value)
        {
            return string.Format("(LTRIM({0}))", value);
        }

        /// <summary>
        /// Formats removing of spaces from the right side of input expression.
        /// </summary>
        /// <param name="value">Trim right.</param>
        public virtual string FormatRightTrim(string value)
        {
            return string.Format("(RTRIM({0}))", value);
        }

        /// <summary>
        /// Formats replacing every occurence of a given string substring with a new substring.
        /// </summary>
        /// <param name="source">Source string.</param>
        /// <param name="match">String to be searched.</param>
        /// <param name="newValue">Value to be set instead of match.</param>
        public virtual string FormatReplace(string source, string match, string newValue)
        {
            return string.Format("(REPLACE({0}, {1}, {2}))", source, match, newValue);
        }

        /// <summary>
        /// Formats searching for a substring within the string value expression. 
        /// </summary>
        /// <param name="value">Value the seach perferomed on.</param>
        /// <param name="substring">Item to be found.</param>
        public virtual string FormatFind(string value, string substring)
        {
            // Arguments are swapped on purpose: the searched-for substring goes first and the
            // searched value second.
            return string.Format("(CHARINDEX({0}, {1}))", substring, value);
        }

        /// <summary>
        /// Formats determination of whether the string 'value' contains the substring 'substring'.
        /// </summary>
        /// <param name="value">Main string.</param>
        /// <param name="substring">String to be searched within the main string.</param>
        public virtual string FormatContains(string value, string substring)
        {
            // The substring is used as the LIKE pattern as is, so any wildcards must already be
            // part of it.
            return string.Format("({0} LIKE {1})", value, substring);
        }

        /// <summary>
        /// Formats determination of whether the string 'value' does not contain the substring 'substring'.
        /// </summary>
        /// <param name="value">Main string.</param>
        /// <param name="substring">String to be searched within the main string.</param>
        public virtual string FormatDoesNotContain(string value, string substring)
        {
            return string.Format("({0} NOT LIKE {1})", value, substring);
        }

        /// <summary>
        /// Formats determination of whether the string 'value' does not begin with the string 'matchString'.
        /// </summary>
        /// <param name="value">'value' string.</param>
        /// <param name="substring">'matchString' string.</param>
        public virtual string FormatDoesNotBeginWith(string value, string substring)
        {
            // This produces the same text as FormatDoesNotContain; the pattern supplied decides
            // whether it checks a prefix.
            return string.Format("({0} NOT LIKE {1})", value, substring);
        }
        #endregion

        #region statistical functions
        /// <summary>
        /// Formats counting the number of not null values in an expression.
        /// </summary>
        /// <param name="aggregate">Values to count.</param>
        public virtual string FormatCount(string aggregate)
        {
            return string.Format("(COUNT({0}))", aggregate);
        }

        /// <summary>
        /// Formats counting number of records withing a database that contain distinct values in input expression.
        /// </summary>
        /// <param name="aggregate">Aggrgated expression.</param>
        public virtual string FormatCountDistinct(string aggregate)
        {
            return string.Format("(COUNT(DISTINCT {0}))", aggregate);
        }
        
        /// <summary>
        /// Formats determination of the maximum value in an expression.
        /// </summary>
        /// <param name="aggregate">An expression to evaulate.</param>
        public virtual string FormatMax(string aggregate)
        {
            return string.Format("(MAX({0}))", aggregate);
        }
        
        /// <summary>
        /// Formats determination of the minimum value in an expression.
        /// </summary>
        /// <param name="aggregate"></param>
        public virtual string FormatMin(string aggregate)
        {
            return string.Format("(MIN({0}))", aggregate);
        }

        /// <summary>
        /// Formats summation of squared elements in an expression.
        /// </summary>
        /// <param name="aggregate">Values to sum after all of the given values are squared.</param>
        public virtual string FormatSqSum(string aggregate)
        {
            // Each copy of the operand is parenthesized so an expression such as a + b is squared
            // as a whole.
            return string.Format("(SUM(({0}) * ({0})))", aggregate);
        }

        /// <summary>
        /// Formats summation of values in an expression.
        /// </summary>
        /// <param name="aggregate">Values to sum.</param>
        public virtual string FormatSum(string aggregate)
        {
            return string.Format("(SUM({0}))", aggregate);
        }
        
        /// <summary>
        /// Formats calculating of mean of values in an expression. If there are missing values function produces
        /// sample variance calculated only from known values.
        /// </summary>
        /// <param name="aggregate">Values to average.</param>
        public virtual string FormatAverage(string aggregate)
        {
            return string.Format("(AVG({0}))", aggregate);
        }

        /// <summary>
        /// Formats calculating of standard deviation of an expression.
        /// </summary>
        /// <param name="aggregate">Values to obtain standard devation of.</param>
        public virtual string FormatStDev(string aggregate)
        {
            // Sample deviation via sum of squares minus n times mean squared, over n - 1. Example:
            // values 1, 2, 3 give (14 - 3*2*2)/2 = 1, square root 1. A single value divides by
            // zero.
            return string.Format("(SQRT((SUM({0}*{0}) - COUNT({0})*AVG({0})*AVG({0}))/(COUNT({0})-1)))", aggregate);
        }

        /// <summary>
        /// Formats calculating of standard deviation of an expression.
        /// </summary>
        /// <param name="aggregate">Values to obtain standard devation of.</param>
        public virtual string FormatStDevP(string aggregate)
        {
            // Casting the sum of squares to REAL keeps integer division from cutting the mean of
            // squares before the squared average is subtracted.
            return string.Format("(SQRT(CAST(SUM({0}*{0}) as REAL)/COUNT({0}) - AVG({0})*AVG({0})))", aggregate);
        }

        /// <summary>
        /// Formats calculating of variance of an expression.
        /// </summary>
        /// <param name="aggregate">Values to obtain variance of.</param>
        public virtual string FormatVar(string aggregate)
        {
            // Same sample formula as FormatStDev without the square root; COUNT of 1 makes the
            // divisor zero.
            return string.Format("((SUM({0}*{0}) - COUNT({0})*AVG({0})*AVG({0}))/(COUNT({0})-1))", aggregate);
        }

        /// <summary>
        /// Formats calculating of variance of an entire population of values in an expression.
        /// </summary>
        /// <param name="aggregate">Values to obtain variance of.</param>
        public virtual string FormatVarP(string aggregate)
        {
            // Population variance: mean of squares minus squared mean. Example: 1, 2, 3 give 14/3
            // - 4 = 0.667.
            return string.Format("(CAST(SUM({0}*{0}) as REAL)/COUNT({0}) - AVG({0})*AVG({0}))", aggregate);
        }
        #endregion
    }
    #endregion
}
