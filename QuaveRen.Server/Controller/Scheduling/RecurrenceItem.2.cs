/*
 * Computes successive occurrence times for a schedule's recurrence set: explicit dates and
 * generated rules, minus exception dates and rules. Each rule keeps a cursor in a shared state
 * array, which moves forward as dates are produced, so later searches resume where earlier ones
 * stopped. Candidate dates come from a lazy timeline, are narrowed by the rule's By-lists and
 * occurrence positions, and the earliest candidate wins. A one-shot timer caps each search at the
 * timeout; when it expires, the result is DateTime.MaxValue, which also means that no occurrence
 * remains. Items are chained through the copy constructor, and the State bytes can be saved and
 * rebuilt through the storage constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class RecurrenceItem
    {
        /// <summary>
        /// Milliseconds before the search timer sets _timeoutElapsed.
        /// </summary>
        private const int Timeout = 1000;

        /// <summary>
        /// Per-rule cursor: Origin is the last date the rule produced, and later searches for that
        /// rule start from it.
        /// </summary>
        [DataContract]
        private class RuleState
        {
            [DataMember]
            public DateTime Origin;

            [DataMember]
            public int Occurrence;
        }

        public readonly long Id;
        private readonly RecurrenceSet _recurrenceSet;
        private readonly DateTime _origin;
        private readonly DateTime _lastOccurrence;
        /// <summary>
        /// One-based number of this occurrence; count-terminated rules compare it with their limit.
        /// </summary>
        private readonly long _count;
        /// <summary>
        /// Computed once on demand and cached, because computing it moves the rule cursors forward.
        /// </summary>
        private DateTime? _nextOccurrence;
        /// <summary>
        /// Recurrence rules take the first slots and exception rules the ones after them; each slot
        /// is addressed with an offset.
        /// </summary>
        private readonly RuleState[] _state;
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(RuleState[]));
        /// <summary>
        /// Set from the timer thread and polled by Timeline, which then throws TimeoutException.
        /// </summary>
        private bool _timeoutElapsed;

        /// <summary>
        /// Builds the first occurrence: count 1, no previous occurrence, and every rule cursor at
        /// the set's start date.
        /// </summary>
        public RecurrenceItem(long id, RecurrenceSet recurrenceSet)
        {
            Id = id;
            _recurrenceSet = recurrenceSet;
            _origin = recurrenceSet.StartDate;
            _lastOccurrence = DateTime.MinValue;
            _count = 1;
            int rules = _recurrenceSet.RecurrenceRules == null ? 0 : _recurrenceSet.RecurrenceRules.Length;
            int exceptions = _recurrenceSet.ExceptionRules == null ? 0 : _recurrenceSet.ExceptionRules.Length;
            _state = new RuleState[rules + exceptions];
            for (int i = 0; i < _state.Length; i++)
            {
                _state[i] = new RuleState { Origin = _origin, Occurrence = 0 };
            }
        }

        /// <summary>
        /// Advances to the next occurrence in the chain. The new item starts searching from the
        /// previous item's computed next date and shares the same state array, so cursor updates
        /// are seen by both items.
        /// </summary>
        public RecurrenceItem(RecurrenceItem item)
        {
            Id = item.Id;
            _recurrenceSet = item._recurrenceSet;
            _origin = item._nextOccurrence.HasValue ? item._nextOccurrence.Value : item._origin;
            _lastOccurrence = item._nextOccurrence.HasValue ? item._nextOccurrence.Value : DateTime.MinValue;
            _count = item._count + 1;
            _state = item._state;
        }

        /// <summary>
        /// Restores an item from bytes written by State; a stored LastOccurrence of MinValue means
        /// none has fired yet, so the search restarts at the start date.
        /// </summary>
        public RecurrenceItem(ScheduleLog storage, Schedule schedule)
        {
            Id = storage.ScheduleId;
            _recurrenceSet = schedule.RecurrenceSet;
            _origin = storage.LastOccurrence != DateTime.MinValue ? storage.LastOccurrence : _recurrenceSet.StartDate;
            _lastOccurrence = storage.LastOccurrence;
            _count = storage.Count;
            using (var stream = new MemoryStream(storage.Data))
                _state = (RuleState[])Serializer.ReadObject(stream);
        }

        public DateTime LastOccurrence
        {
            get
            {
                return _lastOccurrence;
            }
        }

        public long Count
        {
            get
            {
                return _count;
            }
        }

        public DateTime NextOccurrence
        {
            get
            {
                if (_nextOccurrence == null)
                    _nextOccurrence = GetNextOccurrence();
                return _nextOccurrence.Value;
            }
        }

        /// <summary>
        /// Computes the next occurrence before serializing, so the saved cursors already match the
        /// cached next date.
        /// </summary>
        public byte[] State
        {
            get
            {
                if (_nextOccurrence == null)
                    _nextOccurrence = GetNextOccurrence();
                using (var stream = new MemoryStream())
                {
                    Serializer.WriteObject(stream, _state);
                    return stream.ToArray();
                }
            }
        }
        
        /// <summary>
        /// On a fresh item, the start date itself is returned when it is not in the past and not
        /// excluded. Otherwise the loop steps from candidate to candidate until one is at or after
        /// now and not excluded. It returns MaxValue once nothing stays active.
        /// </summary>
        private DateTime GetNextOccurrence()
        {
            DateTime origin = _origin;
            DateTime now = DateTime.Now;
            DateTime value = origin;
            _timeoutElapsed = false;
            // The timer fires once, because its period is -1, and disposing it at the end of the
            // block stops it.
            using (new Timer(x => _timeoutElapsed = true, null, Timeout, -1))
            {
                try
                {
                    if (_lastOccurrence == DateTime.MinValue && value >= now && !IsException(origin, value))
                        return value;
                    DateTime[] dates = _recurrenceSet.RecurrenceDates;
                    RecurrenceRule[] rules = _recurrenceSet.RecurrenceRules;
                    do
                    {
                        if (!IsActive(value, dates, rules))
                            return DateTime.MaxValue;
                        origin = value;
                        value = GetNextOccurrence(origin, dates, rules, 0);
                    }
                    while (value < now || IsException(origin, value));
                }
                catch (TimeoutException)
                {
                    // Covers both the time limit and a date arithmetic overflow inside Timeline.
                    value = DateTime.MaxValue;
                }
            }
            _timeoutElapsed = false;
            return value;
        }

        /// <summary>
        /// Walks the exception set forward from origin until it reaches or passes value; only an
        /// exact match excludes the date. With no exception dates or rules, IsActive fails at once
        /// and nothing is excluded.
        /// </summary>
        private bool IsException(DateTime origin, DateTime value)
        {
            DateTime ruleOrigin = origin;
            int offset = _recurrenceSet.RecurrenceRules != null ? _recurrenceSet.RecurrenceRules.Length : 0;
            DateTime[] dates = _recurrenceSet.ExceptionDates;
            RecurrenceRule[] rules = _recurrenceSet.ExceptionRules;
            do
            {
                if (!IsActive(ruleOrigin, dates, rules))
                    return false;
                ruleOrigin = GetNextOccurrence(ruleOrigin, dates, rules, offset);
            } while (ruleOrigin < value);
            return ruleOrigin == value;
        }

        /// <summary>
        /// A set is active if any explicit date lies after origin or any rule has not reached its
        /// termination.
        /// </summary>
        private bool IsActive(DateTime origin, IEnumerable<DateTime> dates, IEnumerable<RecurrenceRule> rules)
        {
            return (dates != null && dates.Any(x => x > origin))
                || (rules != null && rules.Any(x => IsActive(origin, x)));
        }

        /// <summary>
        /// A count limit is checked against this item's occurrence number, so a limit of 3 lets
        /// occurrences 1 to 3 through. An end date must still be after origin. A rule with neither
        /// never ends.
        /// </summary>
        private bool IsActive(DateTime origin, RecurrenceRule rule)
        {
            var termination1 = rule.Termination as TerminationByCount;
            if (termination1 != null)
                return _count <= termination1.Value;
            var termination2 = rule.Termination as TerminationByEndDate;
            return termination2 == null || origin < termination2.Value;
        }

        /// <summary>
        /// Takes the earliest candidate among active rules and explicit dates after origin. A null
        /// list contributes MaxValue. The caller's IsActive check on the same origin keeps this
        /// sequence non-empty, which Min requires.
        /// </summary>
        private DateTime GetNextOccurrence(DateTime origin, IEnumerable<DateTime> dates, IEnumerable<RecurrenceRule> rules, int offset)
        {
            var ruleOccurrences = rules == null
                ? new[] { DateTime.MaxValue }
                : rules.Select((x, index) => new { Rule = x, Index = index })
                    .Where(x => IsActive(origin, x.Rule))
                    .Select(x => GetNextOccurrence(origin, x.Index + offset, x.Rule));
            var dateOccurrences = dates == null
                ? new[] { DateTime.MaxValue }
                : dates.Where(x => x > origin);
            return ruleOccurrences.Concat(dateOccurrences).Min();
        }

        private DateTime GetNextOccurrence(DateTime origin, int ruleOriginIndex, RecurrenceRule rule)
        {
            // If the cursor already lies past origin, that earlier lookahead is reused without
            // generating anything.
            RuleState state = _state[ruleOriginIndex];
            if (state.Origin > origin)
                return state.Origin;
            // The timeline has no end, so First keeps pulling dates until one passes the filters
            // or the timer makes Timeline throw. Example: a Daily rule with interval 2 and cursor
            // Jan 1 09:00 yields Jan 3 09:00, and that becomes the new cursor.
            DateTime value =
                ByOccurrenceFilter(Filter(Timeline(state.Origin, rule), rule), state, rule)
                .First();
            _state[ruleOriginIndex].Origin = value;
            return IsActive(value, rule) ? value : DateTime.MaxValue;
        }

        /// <summary>
        /// Each non-empty By-list narrows the timeline further, so all of them must match; null or
        /// empty lists impose nothing.
        /// </summary>
        private static IEnumerable<DateTime> Filter(IEnumerable<DateTime> timeline, RecurrenceRule rule)
        {
            if (rule.BySecondList != null && rule.BySecondList.Length > 0)
                timeline = timeline.Where(x => rule.BySecondList.Contains(x.Second));
            if (rule.ByMinuteList != null && rule.ByMinuteList.Length > 0)
                timeline = timeline.Where(x => rule.ByMinuteList.Contains(x.Minute));
            if (rule.ByHourList != null && rule.ByHourList.Length > 0)
                timeline = timeline.Where(x => rule.ByHourList.Contains(x.Hour));
            // Monthly and Yearly rules read ordinals within the month or year; every other
            // frequency matches by weekday only.
            if (rule.ByDayList != null && rule.ByDayList.Length > 0)
                switch (rule.Frequency)
                {
                    case Frequency.Monthly:
                        timeline = timeline.Where(x => rule.ByDayList.Any(y => IsMatchMonthRule(y, x)));
                        break;
                    case Frequency.Yearly:
                        timeline = timeline.Where(x => rule.ByDayList.Any(y => IsMatchYearRule(y, x)));
                        break;
                    default:
                        timeline = timeline.Where(x => rule.ByDayList.Any(y => y.DayOfWeek == x.DayOfWeek));
                        break;
                }
            if (rule.ByMonthDayList != null && rule.ByMonthDayList.Length > 0)
                timeline = timeline.Where(x => rule.ByMonthDayList.Contains(x.Day));
            if (rule.ByYearDayList != null && rule.ByYearDayList.Length > 0)
                timeline = timeline.Where(x => rule.ByYearDayList.Contains(x.DayOfYear));
            // Week numbers come from the invariant calendar, using first-four-day weeks and the
            // rule's start day.
            if (rule.ByWeekList != null && rule.ByWeekList.Length > 0)
                timeline = timeline.Where(x => rule.ByWeekList.Contains(System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(x, System.Globalization.CalendarWeekRule.FirstFourDayWeek, rule.StartDayOfWeek)));
            if (rule.ByMonthList != null && rule.ByMonthList.Length > 0)
                timeline = timeline.Where(x => rule.ByMonthList.Contains(x.Month));
            return timeline;
        }

        private static IEnumerable<DateTime> ByOccurrenceFilter(IEnumerable<DateTime> timeline, RuleState state, RecurrenceRule rule)
        {
            // Positional selection applies only to Monthly and Yearly rules with a non-empty list
            // that has no zero; otherwise dates pass through unchanged.
            if (rule.ByOccurrenceList != null && rule.ByOccurrenceList.Length != 0 && !rule.ByOccurrenceList.Contains(default(int))
                && (rule.Frequency == Frequency.Monthly || rule.Frequency == Frequency.Yearly))
            {
                var occurrences = new List<DateTime>();
                int lastUnit = -1;
                // Dates are grouped by month or year offset from the cursor, so with the cursor in
                // January 2024, March 2024 gets unit 2. A group is emitted only when the first
                // date of the next unit arrives.
                foreach (DateTime date in timeline)
                {
                    int unit = 0;
                    switch (rule.Frequency)
                    {
                        case Frequency.Monthly: // Find month index in timeline
                            unit = 12 * (date.Year - state.Origin.Year) + date.Month - state.Origin.Month;
                            break;
                        case Frequency.Yearly: // Find year index in timeline
                            unit = date.Year - state.Origin.Year;
                            break;
                    }
                    if (lastUnit != unit)
                    {
                        foreach (DateTime occurrence in Hit(occurrences, rule.ByOccurrenceList, state))
                            yield return occurrence;
                        occurrences.Clear();
                        lastUnit = unit;
                    }
                    occurrences.Add(date);
                }
                foreach (DateTime occurrence in Hit(occurrences, rule.ByOccurrenceList, state))
                    yield return occurrence;
            }
            else
                foreach (DateTime date in timeline)
                    yield return date;
        }

        /// <summary>
        /// Positive positions count from 1 and negative ones from the end. With five Fridays, {1,
        /// -1} gives indexes 0 and 4. A position past the end wraps: 7 gives 6 % 5 = 1. A negative
        /// position beyond the count stays negative and is dropped: -7 gives -2. Indexes are
        /// sorted, and repeats are kept.
        /// </summary>
        private static IEnumerable<DateTime> Hit(List<DateTime> occurrences, int[] byOccurrenceList, RuleState state)
        {
            if (occurrences.Count == 0)
                return new DateTime[0];
            int length = byOccurrenceList.Length;
            var indexes = new int[length];
            for (int i = 0; i < length; i++)
            {
                int value = byOccurrenceList[i];
                int index = value > 0 ? value - 1 : occurrences.Count + value;
                indexes[i] = index % occurrences.Count;
            }
            // Each call sees the dates of one unit only, so the counter kept in the rule state is
            // reset and Skip(pause) leaves out no hits.
            state.Occurrence = 0;
            int pause = state.Occurrence;
            return indexes
                .Where(x => x >= 0)
                .OrderBy(x => x)
                .Skip(pause)
                .Select(index => occurrences[index]);
        }

        /// <summary>
        /// A non-negative ordinal is the week of the month. Day 15 gives 1 + 14/7 = 3, so it
        /// matches the third of its weekday. An ordinal of 0 never matches.
        /// </summary>
        private static bool IsMatchMonthRule(Day day, DateTime value)
        {
            if (day.DayOfWeek != value.DayOfWeek)
                return false;
            if (day.Ordinal == null)
                return true;
            int ord = day.Ordinal.Value;
            if (ord >= 0)// Get occurrence (start day count at 1)
                return ord == 1 + (value.Day - 1) / 7;
            // Get occurrence from end (last occurrence has index -1)
            DateTime lastDayOfMonth = value.AddMonths(1);
            lastDayOfMonth = new DateTime(lastDayOfMonth.Year, lastDayOfMonth.Month, 1);
            lastDayOfMonth = lastDayOfMonth.AddMilliseconds(-1);
            return -ord == 1 + (int)Math.Floor((lastDayOfMonth - value.Date).TotalDays / 7.0);
        }

        /// <summary>
        /// Same as the month rule, but counts weeks by DayOfYear and measures back from the end of
        /// the year. For example, day 10 of the year gives 1 + 9/7 = 2.
        /// </summary>
        private static bool IsMatchYearRule(Day day, DateTime value)
        {
            if (day.DayOfWeek != value.DayOfWeek)
                return false;
            if (day.Ordinal == null)
                return true;
            int ord = day.Ordinal.Value;
            if (ord >= 0) // Get occurrence (start day count at 1)
                return ord == 1 + (value.DayOfYear - 1) / 7;
            // Get occurrence from end (last occurrence has index -1)
            DateTime lastDayOfYear = new DateTime(value.Year + 1, 1, 1);
            lastDayOfYear = lastDayOfYear.AddMilliseconds(-1);
            return -ord == 1 + (int)Math.Floor((lastDayOfYear - value.Date).TotalDays / 7.0);
        }

        /// <summary>
        /// Yields dates after origin, never origin itself. An interval of zero or less is treated
        /// as 1.
        /// </summary>
        private IEnumerable<DateTime> Timeline(DateTime origin, RecurrenceRule rule)
        {
            int interval = Math.Max(1, rule.Interval);
            DateTime date = origin;
            TimeSpan step;
            switch (rule.Frequency)
            {
                case Frequency.Seconds: 
                    step = TimeSpan.FromSeconds(interval);
                    break;
                case Frequency.Minutely: 
                    step = TimeSpan.FromMinutes(interval);
                    break;
                case Frequency.Hourly:
                    step = TimeSpan.FromHours(interval);
                    break;
                case Frequency.Daily:
                    step = TimeSpan.FromDays(interval);
                    break;
                case Frequency.Weekly:
                    step = TimeSpan.FromDays(interval * 7);
                    break;
                case Frequency.Monthly:
                case Frequency.Yearly:
                    step = TimeSpan.Zero;
                    break;
                default:
                    // Thrown outside the search; only TimeoutException is caught there, so this
                    // escapes to the caller.
                    throw new ArgumentOutOfRangeException("rule");
            }
            // Runs only for the fixed-step frequencies, because Monthly and Yearly set a zero
            // step.
            while (step != TimeSpan.Zero)
            {
                if (_timeoutElapsed)
                    throw new TimeoutException();
                try
                {
                    date += step;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Stepping past DateTime.MaxValue ends the search the same way as the time
                    // limit.
                    throw new TimeoutException();
                }
                yield return date;
            }
            // Monthly and Yearly continue from here, walking one day at a time and relying on the
            // filters to choose dates.
            step = TimeSpan.FromDays(1);
            switch (rule.Frequency)
            {
                case Frequency.Monthly:
                    // AddMonths clamps the day: Jan 31 plus one month gives the last day of
                    // February.
                    date = origin.AddMonths(interval);
                    break;
                case Frequency.Yearly:
                    date = origin.AddYears(interval);
                    break;
            }
            DateTime previous = DateTime.MinValue;
            // Without positional selection, the same day in the next period comes first. With it,
            // whole periods must be seen, so only the daily walk is used.
            if (rule.ByOccurrenceList == null || rule.ByOccurrenceList.Length == 0)
            {
                previous = date;
                yield return date;
            }
            switch (rule.Frequency)
            {
                // The daily walk starts at the start of the period so that ordinal and position
                // rules see every day in it.
                case Frequency.Monthly: // Shift start day to first day of month
                    date = new DateTime(date.Year, date.Month, 1, date.Hour, date.Minute, date.Second, date.Millisecond);
                    break;
                case Frequency.Yearly: // Shift start day to first day of year
                    date = new DateTime(date.Year, 1, 1, date.Hour, date.Minute, date.Second, date.Millisecond);
                    break;
            }
            while (step != TimeSpan.Zero)
            {
                if (_timeoutElapsed)
                    throw new TimeoutException();
                // Skips the shifted start only when it equals the date already yielded, such as an
                // anniversary on the 1st.
                if (previous != date)
                {
                    yield return date;
                }
                date += step;
            }
        }
    }
}
