/*
 * Turns relative date tokens such as "@-1m_e" or "@+2jan" into a concrete date measured from a
 * reference date. The static constructor builds, once, the read-only tables every call uses: a
 * letter-to-range map, three regexes for range letters, abbreviated month names and full month
 * names, and a name-to-month map. Evaluate requires one regex to match the whole token, splits it
 * into shift, range and end flag, and passes them to the helper for that range. Each helper finds
 * the start or end of the shifted period and aligns it to the date domain through FixDate,
 * EndOfDay or EndOfMonth. Periods that would fall before year 1 are clamped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

// ReSharper disable PossibleNegativeMinValue

namespace QuaveRen.Server.Implementation
{
    public static class DynamicDateEvaluator
    {
        private enum Month
        {
            January = 1,
            February = 2,
            March = 3,
            April = 4,
            May = 5,
            June = 6,
            July = 7,
            August = 8,
            September = 9,
            October = 10,
            November = 11,
            December = 12
        }

        /// <summary>
        /// Invalid is the value a month-name token carries, since its range text is not one of the
        /// five letters.
        /// </summary>
        private enum Range
        {
            Invalid = 0,
            Day = 1,
            Week = 2,
            Month = 3,
            Quarter = 4,
            Year = 5
        }

        /// <summary>
        /// Year used when the domain is MonthFixedYear, so only the month varies.
        /// </summary>
        private const int FixedYear = 1970;

        private static readonly Regex[] Patterns;

        private static readonly Dictionary<string, Range> Ranges;
        /// <summary>
        /// Both the lowercased abbreviation and the lowercased full name of a month point to the
        /// same Month value.
        /// </summary>
        private static readonly Dictionary<string, Month> Months;

        static DynamicDateEvaluator()
        {
            Ranges = new Dictionary<string, Range>(StringComparer.OrdinalIgnoreCase)
                         {
                             { "d", Range.Day },
                             { "w", Range.Week },
                             { "m", Range.Month },
                             { "q", Range.Quarter },
                             { "y", Range.Year },
                         };

            // Using the invariant culture keeps the accepted month names the same whatever culture
            // the server or the caller runs under.
            var ci = CultureInfo.InvariantCulture;

            // Each name becomes a parenthesised alternative, and the joined list fills the range
            // group of the month patterns.
            var names = (from x in ci.DateTimeFormat.AbbreviatedMonthNames
                         select "(" + x.ToLower() + ")").ToArray();
            var abbrs = string.Join("|", names);

            names = (from x in ci.DateTimeFormat.MonthNames
                     select "(" + x.ToLower() + ")").ToArray();
            var fulls = string.Join("|", names);

            // {0} is the range alternation; the doubled braces produce a literal {1} quantifier
            // after string.Format.
            const string pattern = @"@(?<shift>[-+]?\d*)?(?<range>{0}){{1}}(?<end>_[be])?";

            var p0 = string.Format(pattern, "[dwmqy]");
            var p1 = string.Format(pattern, abbrs);
            var p2 = string.Format(pattern, fulls);

            // Tried in order; Evaluate accepts the first whose match covers the whole input.
            Patterns = new[]
                           {
                               new Regex(p0, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
                               new Regex(p1, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
                               new Regex(p2, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
                           };

            var months = new[]
                             {
                                 Month.January,
                                 Month.February,
                                 Month.March,
                                 Month.April,
                                 Month.May,
                                 Month.June,
                                 Month.July,
                                 Month.August,
                                 Month.September,
                                 Month.October,
                                 Month.November,
                                 Month.December,
                             };

            // Ignoring case here lets "Jan" and "JAN", which the case-insensitive regexes accept,
            // resolve to the same entry.
            Months = new Dictionary<string, Month>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < months.Length; i++)
            {
                var m = months[i];
                // Position i in the invariant name arrays is month i + 1; the loop stops at
                // twelve.
                var a = ci.DateTimeFormat.AbbreviatedMonthNames[i].ToLower();
                var f = ci.DateTimeFormat.MonthNames[i].ToLower();

                Months.Add(a, m);

                // Guards against a full month name equal to its abbreviation (e.g. "may"), which
                // Add would reject as a duplicate key.
                if (!Months.ContainsKey(f))
                    Months.Add(f, m);
            }
        }

        /// <summary>
        /// Formats with the given culture; a token Evaluate cannot resolve gives null rather than a
        /// string.
        /// </summary>
        public static string EvaluateAsString(string value, DateTime from, DateDomain domain, CultureInfo culture)
        {
            var result = Evaluate(value, from, domain, culture);
            return result == null ? null : result.Value.ToString(culture);
        }

        /// <summary>
        /// Returns null for null or empty input, for text that is not a complete token, and for an
        /// unparsable shift.
        /// </summary>
        public static DateTime? Evaluate(string value, DateTime from, DateDomain domain, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            // Requiring m.Value == value rejects tokens with surrounding text, since the patterns
            // are not anchored.
            var match = Patterns.Select(p => p.Match(value))
                .FirstOrDefault(m => m.Success && m.Value == value);

            if (match == null)
                return null;

            // For "@-2q_e" the groups hold shift "-2", range "q" and end "_e".
            var range = match.Groups["range"].Value;

            // The range group can match empty text when a shift is followed by no usable name, so
            // such a token yields null here.
            if (string.IsNullOrEmpty(range))
                return null;

            Range r;
            var m = default(Month);

            // A month name leaves r as Invalid and is handled below as a specific month shifted by
            // years.
            if (!Ranges.TryGetValue(range, out r))
            {
                r = Range.Invalid;

                if (!Months.TryGetValue(range, out m))
                    return null;
            }

            // The shift group is empty for "@m", which leaves shift at 0 and so selects the
            // current period.
            var s = match.Groups["shift"].Value;
            var pn = match.Groups["end"].Value;

            // Only "_e" selects the end of the period; "_b" and a missing flag both give its
            // start.
            var end = string.Compare(pn, "_e", StringComparison.OrdinalIgnoreCase) == 0;
            var shift = 0;

            if (!string.IsNullOrEmpty(s))
            {
                switch (s)
                {
                    case "-":
                        shift = -1;
                        break;
                    case "+":
                        shift = 1;
                        break;
                    default:
                        // int.TryParse accepts a leading sign, so "+3" gives 3 and "-12" gives
                        // -12; digits too large for an int fail and the token yields null.
                        if (!int.TryParse(s, out shift))
                            return null;
                        break;
                }
            }

            // Each of the five ranges returns inside this switch, so the month switch below is
            // reached only for month-name tokens.
            if (r != Range.Invalid)
            {
                switch (r)
                {
                    case Range.Day:
                        return EvalDay(from, domain, shift, end);
                    case Range.Week:
                        return EvalWeek(from, culture, domain, shift, end);
                    case Range.Month:
                        return EvalMonth(from, domain, shift, end, null);
                    case Range.Quarter:
                        return EvalQuarter(from, domain, shift, end);
                    case Range.Year:
                        return EvalYear(from, domain, shift, end);
                }
            }

            switch (m)
            {
                case Month.January:
                case Month.February:
                case Month.March:
                case Month.April:
                case Month.May:
                case Month.June:
                case Month.July:
                case Month.August:
                case Month.September:
                case Month.October:
                case Month.November:
                case Month.December:
                    // For a named month, shift counts years: "@-jan" is January of the previous
                    // year.
                    return EvalMonth(from, domain, shift, end, (int)m);
            }

            return null;
        }

        /// <summary>
        /// Aligns a start date to the domain's granularity: first of month, of month in FixedYear,
        /// or of year.
        /// </summary>
        private static DateTime FixDate(DateTime date, DateDomain domain)
        {
            // DateTime and Day keep the date as it is; for 2020-03-17, Month gives 2020-03-01,
            // MonthFixedYear 1970-03-01 and Year 2020-01-01.
            switch (domain)
            {
                case DateDomain.DateTime:
                case DateDomain.Day:
                    break;
                case DateDomain.Month:
                    date = new DateTime(date.Year, date.Month, 1);
                    break;
                case DateDomain.MonthFixedYear:
                    date = new DateTime(FixedYear, date.Month, 1);
                    break;
                case DateDomain.Year:
                    date = new DateTime(date.Year, 1, 1);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("domain");
            }

            return date;
        }

        private static DateTime EvalDay(DateTime from, DateDomain domain, int shift, bool end)
        {
            // Dropping the time makes the start of a day midnight even in the DateTime domain.
            var result = from.Date;

            if (shift != 0)
            {
                // Shifting back past the first day of year 1 would throw, so it clamps to
                // DateTime.MinValue.
                if (shift < 0 && result.Year == 1 && result.DayOfYear + shift <= 0)
                {
                    result = DateTime.MinValue;

                    if (end && domain == DateDomain.DateTime)
                        return result;
                }
                else
                    result = result.AddDays(shift);
            }

            // From 2020-03-05 14:30, "@-d_e" in the DateTime domain gives 2020-03-04
            // 23:59:59.9999999, and "@d" in the Month domain gives 2020-03-01.
            result = end ? EndOfDay(result, domain) : FixDate(result, domain);
            return result;
        }

        /// <summary>
        /// In the DateTime domain this is the last tick of the day, e.g. 2020-03-05
        /// 23:59:59.9999999.
        /// </summary>
        private static DateTime EndOfDay(DateTime date, DateDomain domain)
        {
            // In the Month, MonthFixedYear and Year domains the end of a day is the same bucket
            // start FixDate returns, so start and end tokens coincide there.
            switch (domain)
            {
                case DateDomain.DateTime:
                    date = date.AddDays(1).AddTicks(-1);
                    break;
                case DateDomain.Day:
                    break;
                case DateDomain.Month:
                    date = new DateTime(date.Year, date.Month, 1);
                    break;
                case DateDomain.MonthFixedYear:
                    date = new DateTime(FixedYear, date.Month, 1);
                    break;
                case DateDomain.Year:
                    date = new DateTime(date.Year, 1, 1);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("domain");
            }

            return date;
        }

        private static DateTime EvalWeek(DateTime from, CultureInfo culture, DateDomain domain, int shift, bool end)
        {
            var res = from.Date;
            // A null culture falls back to the invariant culture, whose first day of the week is
            // Sunday.
            var first = (int)(culture == null ? CultureInfo.InvariantCulture : culture)
                .DateTimeFormat.FirstDayOfWeek;
            var dow = (int)res.DayOfWeek;

            if (first != dow)
            {
                //skip days back to start of the week
                var delta = (dow - first + 7) % 7;
                // Clamps to MinValue instead of letting AddDays throw before year 1.
                res = res.Year <= 1 && res.DayOfYear - delta <= 0 ? DateTime.MinValue : res.AddDays(-delta);
            }

            if (shift != 0)
            {
                try
                {
                    // If the shifted date leaves DateTime's range, the exception is swallowed and
                    // res keeps the unshifted week start.
                    res = res.AddDays(shift * 7);
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }

            //get the last day of the week if end is true
            if (end)
            {
                //end of the week
                var days = 6;

                if (res == DateTime.MinValue)
                {
                    // Offset to the week end counted from MinValue (a Monday) rather than from the
                    // clamped week start.
                    days = first - 2;
                    // With Monday first, days is -1 and becomes 6, so the end is Sunday
                    // 0001-01-07.
                    days = days >= 0 ? days + 4 : days + 7;
                }

                // In the normal case the end is six days after the week start, e.g. a week
                // beginning Sunday 2020-03-01 ends Saturday 2020-03-07.
                res = res.AddDays(days);
                res = EndOfDay(res, domain);
            }
            else
                // res is a begin of the week anyway, just align it to domain
                res = FixDate(res, domain);

            return res;
        }

        private static DateTime EvalMonth(DateTime from, DateDomain domain, int shift, bool end, int? month)
        {
            var res = default(DateTime);

            if (month != null)
            {
                // Named-month tokens shift by years; years before 1 give MinValue, or January 1 of
                // year 1 (or FixedYear) for an end token.
                var year = from.Year + shift;

                if (year <= 0)
                {
                    if (end)
                    {
                        year = domain == DateDomain.MonthFixedYear ? FixedYear : 1;

                        return new DateTime(year, 1, 1);
                    }

                    return DateTime.MinValue;
                }

                res = new DateTime(year, month.Value, 1);
            }
            else
            {
                //fix from to the beginning of a month
                res = new DateTime(from.Year, from.Month, 1);

                if (shift != 0)
                {
                    // Shift may cross several year boundaries: a result below 1 or above 12 carries
                    // into earlier or later years, e.g. March with shift -5 gives October.
                    var m = res.Month + shift;

                    if (m <= 0)
                    {
                        // Integer division truncates toward zero, so subtracting 12 first moves m
                        // = 0 back one year. January with shift -13 gives m = -12, (-24) / 12 = -2
                        // years, and month -12 + 24 = 12: December two years earlier.
                        var year = res.Year + (m - 12) / 12;

                        if (year <= 0)
                        {
                            if (end)
                            {
                                year = domain == DateDomain.MonthFixedYear ? FixedYear : 1;

                                return new DateTime(year, 1, 1);
                            }

                            return DateTime.MinValue;
                        }

                        res = new DateTime(year, m - (year - res.Year) * 12, 1);
                    }
                    else if (m <= 12)
                        res = new DateTime(res.Year, m, 1);
                    else
                    {
                        // m = 13 gives one year ahead and month 1; m = 24 gives (23) / 12 = 1 year
                        // ahead and month 12.
                        var year = res.Year + (m - 1) / 12;
                        res = new DateTime(year, m - (year - res.Year) * 12, 1);
                    }
                }
            }

            // The start of the month is already its 1st, so only domain alignment remains for a
            // start token.
            res = end ? EndOfMonth(res, domain) : FixDate(res, domain);
            return res;
        }

        private static DateTime EndOfMonth(DateTime date, DateDomain domain)
        {
            switch (domain)
            {
                case DateDomain.DateTime:
                case DateDomain.Day:
                    // DaysInMonth handles leap years, e.g. February 2020 ends on the 29th, and in
                    // DateTime at 23:59:59.9999999.
                    date = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

                    if (domain == DateDomain.DateTime)
                        date = EndOfDay(date, DateDomain.DateTime);

                    break;
                case DateDomain.Month:
                    date = new DateTime(date.Year, date.Month, 1);
                    break;
                case DateDomain.MonthFixedYear:
                    date = new DateTime(FixedYear, date.Month, 1);
                    break;
                case DateDomain.Year:
                    date = new DateTime(date.Year, 1, 1);
                    break;
            }

            return date;
        }

        private static DateTime EvalQuarter(DateTime from, DateDomain domain, int shift, bool end)
        {
            var year = from.Year;
            // Quarter number 1..4 from the month, e.g. May gives (5+2)/3 = 2, plus the shift.
            var quarter = (from.Month + 2) / 3 + shift;
            int month;

            // A quarter below 1 or above 4 carries into earlier or later years.
            if (quarter <= 0)
            {
                // Quarter 0 gives years = -1 and month (0 + 4 - 1) * 3 + 1 = 10, October of the
                // prior year; quarter -4 gives years = -2, October two years earlier.
                var years = (quarter - 4) / 4;

                // This clamp returns January 1 directly, without aligning it to the domain or
                // moving it to a quarter end.
                if (year + years <= 0)
                {
                    month = 1;
                    year = 1;

                    if (end && domain == DateDomain.MonthFixedYear)
                        year = FixedYear;

                    return new DateTime(year, month, 1);
                }

                month = (quarter - years * 4 - 1) * 3 + 1;
                year += years;
            }
            else if (quarter <= 4)
                month = (quarter - 1) * 3 + 1;
            else
            {
                // Quarter 5 is January of the next year; quarter 8 gives years = 1 and month (8 -
                // 4 - 1) * 3 + 1 = 10, October of the next year.
                var years = (quarter - 1) / 4;
                month = (quarter - years * 4 - 1) * 3 + 1;
                year += years;
            }

            // The end of a quarter is the end of its third month; "@q_e" in May 2020 in the
            // DateTime domain gives 2020-06-30 23:59:59.9999999.
            if (end)
                month += 2;

            var date = new DateTime(year, month, 1);
            date = end ? EndOfMonth(date, domain) : FixDate(date, domain);

            return date;
        }

        private static DateTime EvalYear(DateTime date, DateDomain domain, int shift, bool end)
        {
            // Only the year of the reference date matters; its month, day and time are dropped.
            date = new DateTime(date.Year, 1, 1);

            if (shift != 0)
            {
                var year = date.Year + shift;

                // Years before 1 fall back to January 1 of year 1, or of FixedYear, for both start
                // and end tokens.
                if (year <= 0)
                {
                    year = domain == DateDomain.MonthFixedYear ? FixedYear : 1;

                    return new DateTime(year, 1, 1);
                }

                date = new DateTime(year, 1, 1);
            }

            if (end)
            {
                switch (domain)
                {
                    case DateDomain.DateTime:
                        // From 2020, "@+y_e" in the DateTime domain gives 2021-12-31
                        // 23:59:59.9999999.
                        date = EndOfDay(new DateTime(date.Year, 12, 31), DateDomain.DateTime);
                        break;
                    case DateDomain.Day:
                        date = new DateTime(date.Year, 12, 31);
                        break;
                    case DateDomain.Month:
                        // At month granularity the last bucket of the year is December, so the end
                        // is its 1st.
                        date = new DateTime(date.Year, 12, 1);
                        break;
                    case DateDomain.MonthFixedYear:
                        date = new DateTime(FixedYear, 12, 1);
                        break;
                    case DateDomain.Year:
                        date = new DateTime(date.Year, 1, 1);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("domain");
                }
            }
            else
                date = FixDate(date, domain);

            return date;
        }
    }
}
