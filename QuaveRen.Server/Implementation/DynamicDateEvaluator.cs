using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaveRen.Server.Implementation
{
	/// <summary>
	/// Evaluates dynamic date filters for relative date filtering.
	/// <para/>
	/// Relative format: @{ShiftRange}_{EndFlag}. Shift - amount of Year/Month/Quarter/Week/Day. Range - y/q/m/w/d - Year/Quarter/Month/Week/Day; Month name - {jan|Jan|January}. EndFlag - _b/_e.
	/// Will vary with the current date and domain.
	/// <para/>
	/// Fixed range is 1970/01/01 (1970/01 for Month). It is used to better support Month domain.
	/// <para/>
	/// EndFlag is important when the value is used for both start and end parameters. For example, Beginning of Next year to End of Next year is 2016/1/1 : 2016/12/31.
	/// <para/>
	/// Empty shift is a shortcut for the current range. For instance @m is current month. Same is applied for month names.
	/// <para/>
	/// Empty end flag is evaluated as the beginning of the range.
	/// </summary>
	public static class DynamicDateEvaluator
	{
		/// <summary>
		/// Working ranges.
		/// </summary>
		private enum Range
		{
			Invalid,
			Day,
			Week,
			Month,
			Quarter,
			Year
		}

		/// <summary>
		/// Month names as enumerate.
		/// </summary>
		private enum Month
		{
			January = 1,
			February,
			March,
			April,
			May,
			June,
			July,
			August,
			September,
			October,
			November,
			December
		}

		/// <summary>
		/// Supported patterns (working ranges, month abbreviations and month names).
		/// </summary>
		private static readonly Regex[] Patterns;

		// fixed year
		private const int FixedYear = 1970;

		// working ranges keys
		private static readonly Dictionary<string, Range> Ranges = new Dictionary<string, Range>(StringComparer.OrdinalIgnoreCase)
		{
			{ "d", Range.Day },
			{ "w", Range.Week },
			{ "m", Range.Month },
			{ "q", Range.Quarter },
			{ "y", Range.Year }
		};

		// month abbreviations and month names
		private static readonly Dictionary<string, Month> Months;

		/// <summary>
		/// Builds one pattern per kind of range key: single letters, invariant month abbreviations,
		/// invariant full month names. All three share the shift, range and end groups.
		/// </summary>
		static DynamicDateEvaluator()
		{
			// collect invariant month names
			var dtf = CultureInfo.InvariantCulture.DateTimeFormat;
			// Each name becomes its own alternative. The joined list fills the range group of the
			// month patterns.
			var abbrs = string.Join("|", dtf.AbbreviatedMonthNames.Select(x => "(" + x.ToLower() + ")").ToArray());
			var names = string.Join("|", dtf.MonthNames.Select(x => "("  + x.ToLower() + ")").ToArray());
			// working ranges
			var letterPattern = string.Format(@"@(?<shift>[-+]?\d*)?(?<range>{0}){{1}}(?<end>_[be])?", "[dwmqy]");
			// month based
			var abbreviationPattern = string.Format(@"@(?<shift>[-+]?\d*)?(?<range>{0}){{1}}(?<end>_[be])?", abbrs);
			var fullNamePattern = string.Format(@"@(?<shift>[-+]?\d*)?(?<range>{0}){{1}}(?<end>_[be])?", names);
			Patterns = new []
			{
				new Regex(letterPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
				new Regex(abbreviationPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
				new Regex(fullNamePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline)
			};

			// collect month names
			var calendarMonths = new[] {Month.January, Month.February, Month.March, Month.April, Month.May, Month.June, Month.July, Month.August, Month.September, Month.October, Month.November, Month.December};
			Months = new Dictionary<string, Month>(StringComparer.OrdinalIgnoreCase);
			// Index i of the invariant name arrays pairs with month i + 1. Only the first twelve
			// entries are read.
			for (int i = 0; i < calendarMonths.Length; i++)
			{
				var month = calendarMonths[i];
				var abbr = dtf.AbbreviatedMonthNames[i].ToLower();
				var name = dtf.MonthNames[i].ToLower();
				Months.Add(abbr, month);
				// In the invariant culture "May" is both the abbreviation and the full name.
				// Dictionary.Add would throw on that duplicate key.
				if (!Months.ContainsKey(name)) Months.Add(name, month);
			}
		}

		/// <summary>
		/// Evaluates dynamic date value and returns it's string value for the date domain and culture as if it's the current date.
		/// </summary>
		public static string EvaluateAsString(string value, DateTime from, DateDomain domain, CultureInfo culture)
		{
			var result = Evaluate(value, from, domain, culture);
			return result == null ? null : result.Value.ToString(culture);
		}

		/// <summary>
		/// Evaluates dynamic date value and returns it's date value for the date domain and culture as if it's the current date.
		/// <para/>
		/// Assumes that the value is single, not complex. For instance "@{range}_b" and "@{range}_e" are single; "@{range}" is evaluated as the beginning.
		/// </summary>
		public static DateTime? Evaluate(string value, DateTime from, DateDomain domain, CultureInfo culture)
		{
			if (string.IsNullOrEmpty(value)) return null;
			// valid only if the whole value is the pattern
			var match = Patterns.Select(p => p.Match(value)).FirstOrDefault(m => m.Success && m.Value == value);
			if (match == null) return null;

			// [d|w|m|q|y|jan|m...][b|e]
			string search = match.Groups["range"].Value;
			if (string.IsNullOrEmpty(search)) return null;
		
			Range searchRange;
			// Stays 0 when a working range key matched, so the month branch below is not taken.
			Month month = 0;
			// check working ranges
			if (!Ranges.TryGetValue(search, out searchRange))
			{
				// validated as the known month though
				searchRange = Range.Invalid;
				if (!Months.TryGetValue(search, out month)) return null;
			}

			string shiftValue = match.Groups["shift"].Value;
			// Anything other than "_e", including "_b" or no flag, means the beginning of the
			// range.
			bool end = string.Compare(match.Groups["end"].Value, "_e", StringComparison.OrdinalIgnoreCase) == 0;
			
			// no shift - shortcut for the current range
			// parse as is, avoid abbreviations/numerals
			int shift = 0;
			if (!string.IsNullOrEmpty(shiftValue))
			{
				// range shortcut shift sign to avoid too much of parsing
				if (shiftValue == "-") shift = -1;
				else if (shiftValue == "+") shift = 1;
				else if (!int.TryParse(shiftValue, out shift)) return null;
			}

			switch (searchRange)
			{
				case Range.Day: return EvalDay(from, domain, shift, end);
				case Range.Week: return EvalWeek(from, culture, domain, shift, end);
				case Range.Month: return EvalMonth(from, domain, shift, end);
				case Range.Quarter: return EvalQuarter(from, domain, shift, end);
				case Range.Year: return EvalYear(from, domain, shift, end);
				// Month names arrive here, because searchRange is Invalid whenever the key was not
				// a working range.
				case Range.Invalid:
				default:
					// month name
					if (month >= Month.January && month <= Month.December)
					{
						// For a month name the shift counts years. With a current year of 2016,
						// "@-1jan" is January 2015.
						return EvalMonth(from, domain, shift, end, (int) month);
					}
					return null;
			}
		}

		/// <summary>
		/// Fixed date in function of the domain.
		/// </summary>
		private static DateTime FixDate(DateTime date, DateDomain domain)
		{
			// Day keeps the date as given. Month collapses to the 1st, MonthFixedYear also
			// replaces the year with 1970, and Year collapses to 1 January.
			switch (domain)
			{
				case DateDomain.DateTime:
				case DateDomain.Day: return date;
				case DateDomain.Month: return new DateTime(date.Year, date.Month, 1);
				case DateDomain.MonthFixedYear: return new DateTime(FixedYear, date.Month, 1);
				case DateDomain.Year: return new DateTime(date.Year, 1, 1);
				default: throw new ArgumentOutOfRangeException("domain");
			}
		}

		/// <summary>
		/// Evaluates the date for the given day as if it's current.
		/// </summary>
		private static DateTime EvalDay(DateTime from, DateDomain domain, int shift, bool end)
		{
			var start = from.Date;
			if (shift != 0)
			{
				// AddDays would throw before 0001-01-01, so the result is clamped to
				// DateTime.MinValue instead. An end in the DateTime domain then returns MinValue
				// itself.
				if (shift < 0 && start.Year == 1 && start.DayOfYear + shift <= 0)
				{
					start = DateTime.MinValue;
					if (end && domain == DateDomain.DateTime) return start;
				}
				else
					start = start.AddDays(shift);
			}
			start = end ? EndOfDay(start, domain) : FixDate(start, domain);
			return start;
		}

		/// <summary>
		/// Sets the end of the day.
		/// </summary>
		private static DateTime EndOfDay(DateTime date, DateDomain domain)
		{
			switch (domain)
			{
				// The end of a day is its last tick. For example, 2016-03-05 becomes 2016-03-05
				// 23:59:59.9999999.
				case DateDomain.DateTime: return date.AddDays(1).AddTicks(-1);
				case DateDomain.Day: return date;
				case DateDomain.Month: return new DateTime(date.Year, date.Month, 1);
				case DateDomain.MonthFixedYear: return new DateTime(FixedYear, date.Month, 1);
				case DateDomain.Year: return new DateTime(date.Year, 1, 1);
				default: throw new ArgumentOutOfRangeException("domain");
			}
		}
		
		/// <summary>
		/// Evaluates the date for the given week as if it's current.
		/// </summary>
		private static DateTime EvalWeek(DateTime from, CultureInfo culture, DateDomain domain, int shift, bool end)
		{
			var start = from.Date;

			// shift to the range border
			int week = ((int)(culture == null ? CultureInfo.InvariantCulture.DateTimeFormat.FirstDayOfWeek : culture.DateTimeFormat.FirstDayOfWeek));
			int width = (int) start.DayOfWeek;
			if (week != width)
			{
				// This is the number of days back to the first day of the week. Thursday (4) with
				// Monday (1) first gives 3; Sunday (0) with Monday first gives 6.
				int diff = (width - week + 7) % 7;
				// Stepping back from the first days of year 1 would throw, so the start clamps to
				// DateTime.MinValue.
				start = start.Year <= 1 && start.DayOfYear - diff <= 0 ? DateTime.MinValue : start.AddDays(-diff);
			}

			// shift by weeks
			if (shift != 0)
			{
				// A week shift past DateTime's range throws. It is caught and the week stays
				// unshifted.
				try
				{
					start = start.AddDays(shift * 7);
				}
				catch (ArgumentOutOfRangeException)
				{
					// boundaries of date range
				}
			}

			// apply end semantics
			if (end)
			{
				// The last day of a week is six days after its first day.
				int diff = 6;
				if (start == DateTime.MinValue)
				{
					// DateTime.MinValue is a Monday, so the offset is taken from the first day of
					// the week. With Sunday first this gives 5, so the end is Saturday 0001-01-06.
					diff = week - (int)DayOfWeek.Tuesday;
					diff = diff >= 0 ? diff + 4 : diff + 7;
				}
				start = start.AddDays(diff);
				start = EndOfDay(start, domain);

			} else start = FixDate(start, domain);
			return start;
		}

		/// <summary>
		/// A month name picks that month in from.Year + shift. Without a name, the current month is
		/// shifted by months.
		/// </summary>
		private static DateTime EvalMonth(DateTime from, DateDomain domain, int shift, bool end, int? month = null)
		{
			DateTime start;
			if (month != null)
			{
				int year = from.Year + shift;
				// DateTime has no year 0. Such results clamp to 1 January of year 1, or to 1970
				// for an end in MonthFixedYear.
				if (0 >= year)
					return end ? new DateTime(domain == DateDomain.MonthFixedYear ? FixedYear : 1, 1, 1) : DateTime.MinValue;
				start = new DateTime(year, (int) month, 1);
			}
			else start = new DateTime(from.Year, from.Month, 1);
			if (month == null && shift != 0)
			{
				// beyond the year
				int startMonth = start.Month + shift;
				if (0 >= startMonth)
				{
					long yearsBack = (12L - startMonth) / 12;
					// Before January of year 1 the result clamps the same way as above.
					if (start.Year - yearsBack <= 0)
						return end ? new DateTime(domain == DateDomain.MonthFixedYear ? FixedYear : 1, 1, 1) : DateTime.MinValue;
					start = new DateTime((int)(start.Year - yearsBack), (int)(startMonth + 12 * yearsBack), 1);
				}
				else if (12 >= startMonth) start = new DateTime(start.Year, startMonth, 1);
				else
				{
					int yearsAhead = (startMonth - 1) / 12;
					start = new DateTime(start.Year + yearsAhead, startMonth - 12 * yearsAhead, 1);
				}
			}
			start = end ? EndOfMonth(start, domain) : FixDate(start, domain);
			return start;
		}

		/// <summary>
		/// Sets the end of the month.
		/// </summary>
		private static DateTime EndOfMonth(DateTime date, DateDomain domain)
		{
			switch (domain)
			{
				case DateDomain.DateTime:
				case DateDomain.Day:
					// This is the last day of the month, e.g. 29 for February 2016.
					date = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
					if (domain == DateDomain.DateTime) date = EndOfDay(date, DateDomain.DateTime);
					break;
				case DateDomain.Month: date = new DateTime(date.Year, date.Month, 1); break;
				case DateDomain.MonthFixedYear: date = new DateTime(FixedYear, date.Month, 1); break;
				case DateDomain.Year: date = new DateTime(date.Year, 1, 1); break;
			}
			return date;
		}

		/// <summary>
		/// Evaluates the date for the given quarter as if it's current.
		/// </summary>
		private static DateTime EvalQuarter(DateTime from, DateDomain domain, int shift, bool end)
		{
			int year = from.Year;
			// The current quarter is (month + 2) / 3. May gives 7 / 3 = 2, and the shift is then
			// added.
			int quarter = (from.Month + 2) / 3 + shift;
			int month;
			if (quarter <= 0)
			{
				long yearsBack = (4L - quarter) / 4;
				if (year - yearsBack <= 0)
				{
					month = 1;
					year = 1;
					if (end && domain == DateDomain.MonthFixedYear) year = FixedYear;
					return new DateTime(year, month, 1);
				}
				// A quarter below 1 wraps into prior years; 0 becomes the fourth quarter of the
				// prior year, starting in October.
				month = (int)(quarter + 4 * yearsBack - 1) * 3 + 1;
				year = (int)(year - yearsBack);
			}
			else if (quarter <= 4)
				month = (quarter - 1) * 3 + 1;
			else
			{
				int yearsAhead = (quarter - 1) / 4;
				month = (quarter - 4 * yearsAhead - 1) * 3 + 1;
				year += yearsAhead;
			}
			// The end points to the quarter's last month, e.g. Q3 moves from July to September.
			// EndOfMonth then finds its last day.
			if (end) month += 2;
			var start = new DateTime(year, month, 1);
			start = end ? EndOfMonth(start, domain) : FixDate(start, domain);
			return start;
		}

		/// <summary>
		/// Evaluates the date for the given year as if it's current.
		/// </summary>
		private static DateTime EvalYear(DateTime date, DateDomain domain, int shift, bool end)
		{
			// Only the year is kept; the shift and the end are applied to 1 January of it.
			date = new DateTime(date.Year, 1, 1);
			if (shift != 0)
			{
				var result = date.Year + shift;
				// Years before 1 clamp to 1 January of year 1, or of 1970 in MonthFixedYear.
				if (0 >= result)
				{
					result = domain == DateDomain.MonthFixedYear ? FixedYear : 1;
					return new DateTime(result, 1, 1);
				}

				date = new DateTime(result, 1, 1);
			}

			if (end)
			{
				switch (domain)
				{
					case DateDomain.DateTime:
						date = new DateTime(date.Year, 12, 31);
						date = EndOfDay(date, DateDomain.DateTime);
						break;
					case DateDomain.Day:
						date = new DateTime(date.Year, 12, 31);
						break;
					case DateDomain.Month:
						// At month granularity the end of the year is the December bucket, so the
						// result is its 1st.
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
				date = FixDate(date, domain) ;

			return date;
		}
	}
}
