/*
 * Works out when a recurring schedule fires next: its recurrence rules and explicit dates give
 * candidate times, and exception rules and dates take times away. An item is built fresh from a
 * set, advanced from the item before it, or restored from a log whose Data holds the serialized
 * per-rule state. Reading NextOccurrence or State runs the search once and caches the result. The
 * search takes the earliest candidate from all active rules and dates, using timelines that
 * Timeline generates and Filter and ByOccurrenceFilter narrow, and repeats until a candidate is
 * not before now and no exception hits it. A one-second timer stops a search that runs too long,
 * and the item then reports DateTime.MaxValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Scheduling;
namespace QuaveRen.Server.Controller.Scheduling
{
    internal class RecurrenceItem
    {
        /// <summary>
        /// Milliseconds before the timer in GetNextOccurrence sets _timeoutElapsed; Timeline checks
        /// that flag on every step and throws TimeoutException.
        /// </summary>
        private const int Timeout = 1000;
        /// <summary>
        /// Writes the per-rule state array in State and reads it back in the storage constructor,
        /// so both sides agree on the RuleState[] shape.
        /// </summary>
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(RuleState[]));

        public readonly long Id;
        private readonly RecurrenceSet _recurrenceSet;
        private readonly DateTime _origin;
        /// <summary>
        /// DateTime.MinValue means no occurrence has happened yet; only then may the search return
        /// _origin itself.
        /// </summary>
        private readonly DateTime _lastOccurrence;
        /// <summary>
        /// The number of the occurrence this item stands for, starting at 1; IsActive compares it
        /// with a TerminationByCount limit.
        /// </summary>
        private readonly long _count;
        /// <summary>
        /// Null until NextOccurrence or State first runs the search; it is never recomputed
        /// afterwards.
        /// </summary>
        private DateTime? _nextOccurrence;
        /// <summary>
        /// One entry per recurrence rule, followed by one per exception rule. With 2 recurrence
        /// rules and 1 exception rule there are 3 entries, and the exception rule uses index 2
        /// (RecurrenceRules.Length + 0).
        /// </summary>
        private readonly RuleState[] _state;
        /// <summary>
        /// Written by the timer callback on another thread and polled by Timeline between steps.
        /// </summary>
        private bool _timeoutElapsed;

        /// <summary>
        /// Starts a fresh series: every rule's state begins at the set's StartDate with a zero
        /// counter.
        /// </summary>
        public RecurrenceItem(long id, RecurrenceSet recurrenceSet)
        {
            Id = id;
            _recurrenceSet = recurrenceSet;
            _origin = recurrenceSet.StartDate;
            _lastOccurrence = DateTime.MinValue;
            _count = 1;

            var ruleCount = _recurrenceSet.RecurrenceRules == null ? 0 : _recurrenceSet.RecurrenceRules.Length;
            var exceptionCount = _recurrenceSet.ExceptionRules == null ? 0 : _recurrenceSet.ExceptionRules.Length;

            _state = new RuleState[ruleCount + exceptionCount];
            for (var i = 0; i < _state.Length; i++)
            {
                _state[i] = new RuleState
                {
                    Origin = _origin,
                    Occurrence = 0
                };
            }
        }

        /// <summary>
        /// Builds the successor item: its origin and last occurrence become the predecessor's
        /// cached next occurrence, and the count goes up by one. The state array is the same array
        /// object, so rule progress found by either item is seen by both. If the predecessor never
        /// computed its next occurrence, the old origin is kept and the last occurrence stays
        /// MinValue.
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
        /// Restores an item from a log: it resumes from the stored last occurrence, or from
        /// StartDate when none was stored, and reads the rule states from storage.Data.
        /// </summary>
        public RecurrenceItem(ScheduleLog storage, Schedule schedule)
        {
            Id = storage.ScheduleId;
            _recurrenceSet = schedule.RecurrenceSet;
            _origin = storage.LastOccurrence != DateTime.MinValue ? storage.LastOccurrence : _recurrenceSet.StartDate;
            _lastOccurrence = storage.LastOccurrence;
            _count = storage.Count;
            using (var stream = new MemoryStream(storage.Data))
            {
                _state = (RuleState[])Serializer.ReadObject(stream);
            }
        }

        public DateTime LastOccurrence { get { return _lastOccurrence; } }

        public long Count { get { return _count; } }

        /// <summary>
        /// Computed on first read only; later reads return the same value even after that time has
        /// passed.
        /// </summary>
        public DateTime NextOccurrence
        {
            get
            {
                if (!_nextOccurrence.HasValue)
                {
                    _nextOccurrence = GetNextOccurrence();
                }
                return _nextOccurrence.Value;
            }
        }

        /// <summary>
        /// Runs the search before serializing, because the search moves each rule state's Origin
        /// forward, and the stored bytes must reflect that progress.
        /// </summary>
        public byte[] State
        {
            get
            {
                if (!_nextOccurrence.HasValue)
                {
                    _nextOccurrence = GetNextOccurrence();
                }
                using (var stream = new MemoryStream())
                {
                    Serializer.WriteObject(stream, _state);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Walks forward from _origin, one earliest candidate at a time, until it finds a time at
        /// or after now that no exception hits. It returns DateTime.MaxValue when nothing remains
        /// active or the timer expires.
        /// </summary>
        private DateTime GetNextOccurrence()
        {
            var tick = _origin;
            var now = DateTime.Now;
            var result = tick;
            _timeoutElapsed = false;
            // A one-shot timer: the period is Infinite, so it fires at most once; leaving the
            // using block disposes it.
            using (new Timer(x => { _timeoutElapsed = true; }, null, Timeout, System.Threading.Timeout.Infinite))
            {
                try
                {
                    // For a series that has never fired, the start date itself counts when it is
                    // not in the past and is not excluded.
                    if (_lastOccurrence == DateTime.MinValue && result >= now && !IsException(tick, result))
                    {
                        return result;
                    }
                    var dates = _recurrenceSet.RecurrenceDates;
                    var rules = _recurrenceSet.RecurrenceRules;
                    // Each pass checks whether anything is still active, then takes the earliest
                    // candidate after the previous one. The exception walk starts from that
                    // previous candidate.
                    do
                    {
                        if (!IsActive(result, dates, rules))
                        {
                            return DateTime.MaxValue;
                        }
                        tick = result;
                        result = GetNextOccurrence(tick, dates, rules, 0);
                    } while (result < now || IsException(tick, result));
                }
                catch (TimeoutException)
                {
                    // TimeoutException comes from Timeline, either when the flag is set or when a
                    // step passes DateTime.MaxValue.
                    result = DateTime.MaxValue;
                    DiagContext.Controller.TraceError("Failed to compute next recurrece item due to timeout");
                }
            }
            // Clears a flag the timer may have set, so it cannot affect a later search.
            _timeoutElapsed = false;
            return result;
        }

        /// <summary>
        /// Steps through exception dates and rules from origin until it reaches or passes value;
        /// value is excluded only when a step lands on it exactly. With no exception dates or
        /// rules, IsActive is false at once and the result is false.
        /// </summary>
        private bool IsException(DateTime origin, DateTime value)
        {
            var tick = origin;
            // Exception rules keep their state after all recurrence rules, so their indexes are
            // shifted by this count.
            var ruleCount = _recurrenceSet.RecurrenceRules != null ? _recurrenceSet.RecurrenceRules.Length : 0;
            var dates = _recurrenceSet.ExceptionDates;
            var rules = _recurrenceSet.ExceptionRules;
            do
            {
                if (!IsActive(tick, dates, rules))
                {
                    return false;
                }
                tick = GetNextOccurrence(tick, dates, rules, ruleCount);
            } while (tick < value);
            return tick == value;
        }

        /// <summary>
        /// True when any date lies after origin or any rule has not terminated; false when both
        /// lists are null.
        /// </summary>
        private bool IsActive(DateTime origin, IEnumerable<DateTime> dates, IEnumerable<RecurrenceRule> rules)
        {
            return (dates != null && dates.Any(x => x > origin)) ||
                   (rules != null && rules.Any(x => IsActive(origin, x)));
        }

        /// <summary>
        /// The count limit is checked against the item's occurrence number, not a per-rule count.
        /// The end date is inclusive.
        /// </summary>
        private bool IsActive(DateTime origin, RecurrenceRule rule)
        {
            var countRule = rule.Termination as TerminationByCount;
            if (countRule != null)
            {
                return _count <= countRule.Value;
            }
            var endDateRule = rule.Termination as TerminationByEndDate;
            return endDateRule == null || origin <= endDateRule.Value;
        }

        /// <summary>
        /// Returns the earliest of each active rule's next tick and each date after origin. A null
        /// list adds MaxValue so that it never wins the comparison. Callers check IsActive with the
        /// same origin first, so at least one candidate exists.
        /// </summary>
        private DateTime GetNextOccurrence(DateTime origin, IEnumerable<DateTime> dates,
            IEnumerable<RecurrenceRule> rules, int offset)
        {
            return Enumerable.Concat(
                rules != null
                    ? rules.Select((x, index) => new { Rule = x, Index = index }).Where(y => IsActive(origin, y.Rule)).Select(y => GetNextOccurrence(origin, y.Index + offset, y.Rule))
                    : new[] { DateTime.MaxValue },
                dates != null ? dates.Where(x => x > origin) : new[] { DateTime.MaxValue }).Min();
        }

        /// <summary>
        /// Returns the rule's next tick after origin and records it in the rule's state. If an
        /// earlier search already moved the state past origin, the stored tick is returned without
        /// generating a new one.
        /// </summary>
        private DateTime GetNextOccurrence(DateTime origin, int ruleOriginIndex, RecurrenceRule rule)
        {
            var state = _state[ruleOriginIndex];
            if (state.Origin > origin)
            {
                return state.Origin;
            }
            var tick =
                ByOccurrenceFilter(Filter(Timeline(state.Origin, rule), rule), state, rule)
                    .First();
            // The tick is stored even when it lies past the rule's termination, and the next call
            // resumes from there.
            _state[ruleOriginIndex].Origin = tick;
            if (!IsActive(tick, rule))
            {
                return DateTime.MaxValue;
            }
            return tick;
        }

        /// <summary>
        /// Each non-empty By list narrows the lazy timeline further, so a tick must match every
        /// list. ByDayList means a weekday with an optional ordinal for monthly and yearly rules,
        /// and a plain weekday otherwise. Week numbers use the invariant calendar with
        /// first-four-day weeks starting on the rule's StartDayOfWeek.
        /// </summary>
        private static IEnumerable<DateTime> Filter(IEnumerable<DateTime> timeline, RecurrenceRule rule)
        {
            if (rule.BySecondList != null && rule.BySecondList.Length != 0)
            {
                timeline = timeline.Where(x => rule.BySecondList.Contains(x.Second));
            }
            if (rule.ByMinuteList != null && rule.ByMinuteList.Length != 0)
            {
                timeline = timeline.Where(x => rule.ByMinuteList.Contains(x.Minute));
            }
            if (rule.ByHourList != null && rule.ByHourList.Length != 0)
            {
                timeline = timeline.Where(x => rule.ByHourList.Contains(x.Hour));
            }
            if (rule.ByDayList != null && rule.ByDayList.Length != 0)
            {
                switch (rule.Frequency)
                {
                    case Frequency.Monthly:
                        timeline = timeline.Where(
                            x => rule.ByDayList.Any(y => IsMatchMonthRule(y, x)));
                        break;
                    case Frequency.Yearly:
                        timeline = timeline.Where(
                            x => rule.ByDayList.Any(y => IsMatchYearRule(y, x)));
                        break;
                    default:
                        timeline = timeline.Where(
                            x => rule.ByDayList.Any(y => y.DayOfWeek == x.DayOfWeek));
                        break;
                }
            }
            if (rule.ByMonthDayList != null && rule.ByMonthDayList.Length != 0)
            {
                timeline = timeline.Where(x => rule.ByMonthDayList.Contains(x.Day));
            }
            if (rule.ByYearDayList != null && rule.ByYearDayList.Length != 0)
            {
                timeline = timeline.Where(x => rule.ByYearDayList.Contains(x.DayOfYear));
            }
            if (rule.ByWeekList != null && rule.ByWeekList.Length != 0)
            {
                timeline =
                    timeline.Where(x => rule.ByWeekList.Contains(CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(x, CalendarWeekRule.FirstFourDayWeek, rule.StartDayOfWeek)));
            }
            if (rule.ByMonthList != null && rule.ByMonthList.Length != 0)
            {
                timeline = timeline.Where(x => rule.ByMonthList.Contains(x.Month));
            }
            return timeline;
        }

        /// <summary>
        /// Handles ordinal positions such as "first" or "last" tick within each month or year for
        /// monthly and yearly rules.
        /// </summary>
        private static IEnumerable<DateTime> ByOccurrenceFilter(IEnumerable<DateTime> timeline, RuleState state, RecurrenceRule rule)
        {
            if (rule.ByOccurrenceList == null || rule.ByOccurrenceList.Length == 0 ||
                rule.ByOccurrenceList.Contains(0) ||
                (rule.Frequency != Frequency.Monthly && rule.Frequency != Frequency.Yearly))
            {
                foreach (var x in timeline)
                {
                    yield return x;
                }
            }
            // Consecutive ticks are grouped by their month or year offset from the rule's origin.
            // When the offset changes, the finished group is passed to Hit. The first tick meets
            // group -1, which flushes an empty list and yields nothing.
            var occurrences = new List<DateTime>();
            int group = -1;
            foreach (var tick in timeline)
            {
                var measure = 0;
                switch (rule.Frequency)
                {
                    case Frequency.Monthly:
                        // Example: origin in month 3 of year Y and a tick in month 5 of year Y+1
                        // give 12*1 + 5 - 3 = 14.
                        measure = 12 * (tick.Year - state.Origin.Year) + tick.Month - state.Origin.Month;
                        break;
                    case Frequency.Yearly:
                        measure = tick.Year - state.Origin.Year;
                        break;
                }
                if (group != measure)
                {
                    foreach (var occurrence in Hit(occurrences, rule.ByOccurrenceList, state))
                    {
                        yield return occurrence;
                    }
                    occurrences.Clear();
                    group = measure;
                }
                occurrences.Add(tick);
            }
            foreach (var occurrence in Hit(occurrences, rule.ByOccurrenceList, state))
            {
                yield return occurrence;
            }
        }
        /// <summary>
        /// Maps 1-based positions to indexes in the group, and negative positions count from the
        /// end. With 4 ticks, {1, -1} gives indexes 0 and 3, the first and the last. Position 6
        /// wraps to 5 % 4 = 1. Position -6 gives -2 % 4 = -2 and is dropped. Results come back in
        /// ascending order, and duplicate positions are returned twice.
        /// </summary>
        private static IEnumerable<DateTime> Hit(List<DateTime> occurrences, int[] byOccurrenceList, RuleState state)
        {
            if (occurrences.Count == 0)
            {
                return new DateTime[0];
            }
            var ruleLength = byOccurrenceList.Length;
            var indexes = new int[ruleLength];
            for (var i = 0; i < ruleLength; i++)
            {
                var position = byOccurrenceList[i];
                var occurrence = position > 0 ? position - 1 : occurrences.Count + position;
                indexes[i] = occurrence % occurrences.Count;
            }
            // Each call sees the ticks of one group only, so the counter kept in the state object
            // is reset and Skip leaves out no hits.
            state.Occurrence = 0;
            var index = state.Occurrence;
            return indexes.Where(x => x >= 0).OrderBy(x => x).Skip(index).Select(occurrenceIndex => occurrences[occurrenceIndex]);
        }
        /// <summary>
        /// Positive ordinals count the weekday from the start of the month: day 15 gives 1 + 14/7 =
        /// 3, the third such weekday. An ordinal of 0 never matches. Negative ordinals count from
        /// the month's end.
        /// </summary>
        private static bool IsMatchMonthRule(Day day, DateTime value)
        {
            if (day.DayOfWeek != value.DayOfWeek)
            {
                return false;
            }
            if (!day.Ordinal.HasValue)
            {
                return true;
            }
            var ordinal = day.Ordinal.Value;
            if (ordinal >= 0)
            {
                return ordinal == 1 + ((value.Day - 1) / 7);
            }
            // The first instant of next month minus one millisecond is the last instant of this
            // month.
            var lastDayOfMonth = value.AddMonths(1);
            lastDayOfMonth = new DateTime(lastDayOfMonth.Year, lastDayOfMonth.Month, 1);
            lastDayOfMonth = lastDayOfMonth.AddMilliseconds(-1);
            // In a 31-day month, day 25 is 6.99… days from the end, so floor gives 0 and it is the
            // last (-1); day 24 is 7.99… days away and is second to last (-2).
            return -ordinal == 1 + (int)Math.Floor((lastDayOfMonth - value.Date).TotalDays / 7);
        }
        /// <summary>
        /// Same as IsMatchMonthRule, but over the year: DayOfYear 10 gives 1 + 9/7 = 2, the second
        /// such weekday of the year.
        /// </summary>
        private static bool IsMatchYearRule(Day day, DateTime value)
        {
            if (day.DayOfWeek != value.DayOfWeek)
            {
                return false;
            }
            if (!day.Ordinal.HasValue)
            {
                return true;
            }
            var ordinal = day.Ordinal.Value;
            if (ordinal >= 0)
            {
                return ordinal == 1 + ((value.DayOfYear - 1) / 7);
            }
            // The last instant of value's year, used to count weeks back from the year's end.
            var lastDayOfYear = new DateTime(value.Year + 1, 1, 1);
            lastDayOfYear = lastDayOfYear.AddMilliseconds(-1);
            return -ordinal == 1 + (int)Math.Floor((lastDayOfYear - value.Date).TotalDays / 7);
        }
        /// <summary>
        /// Produces an endless series of candidate ticks after the rule state's origin.
        /// Fixed-length frequencies step by the interval, or by a finer unit when a By list is
        /// finer than the frequency. Monthly and yearly rules have a zero span, skip the first loop
        /// and step by days instead. The series ends only by throwing TimeoutException.
        /// </summary>
        private IEnumerable<DateTime> Timeline(DateTime origin, RecurrenceRule rule)
        {
            var interval = Math.Max(1, rule.Interval);
            // Jumps straight to the last whole interval before now, so the walk does not step
            // through the past.
            var tick = ShiftOriginToPresent(origin, rule);
            var span = GetSpan(rule, interval);
            while (span != TimeSpan.Zero)
            {
                // Example: a daily rule with interval 1 and ByHourList {9, 17} steps hour by hour,
                // and Filter keeps 09:00 and 17:00.
                if (HasExpansions(rule))
                {
                    // The finer step is taken only while the tick it reaches stays inside an
                    // interval the rule fires in.
                    if (CanUseSubspan(tick + GetSubspan(rule, span), rule, interval))
                    {
                        span = GetSubspan(rule, span);
                    }
                    else
                    {
                        // Otherwise the step shrinks from the full interval by one frequency unit.
                        span -= GetSpan(rule, 1);
                    }
                }
                // Checked on each step so that a filter that never matches cannot loop past the
                // timeout.
                if (_timeoutElapsed)
                {
                    throw new TimeoutException();
                }
                try
                {
                    tick += span;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Stepping past DateTime.MaxValue is reported as a timeout, so the caller
                    // returns DateTime.MaxValue.
                    throw new TimeoutException();
                }
                yield return tick;
                // Any finer step applies to one move only; the next move starts again from the
                // full interval.
                span = GetSpan(rule, interval);
            }
            span = TimeSpan.FromDays(1);
            switch (rule.Frequency)
            {
                case Frequency.Monthly:
                    // Keeps the origin's day and time. Example: the 15th at 10:00 with interval 2
                    // becomes the 15th at 10:00 two months later.
                    tick = origin.AddMonths(interval);
                    break;
                case Frequency.Yearly:
                    tick = origin.AddYears(interval);
                    break;
            }
            var skip = DateTime.MinValue;
            // Without ordinal positions, that shifted instant is the rule's next tick as it
            // stands.
            if (rule.ByOccurrenceList == null || rule.ByOccurrenceList.Length == 0)
            {
                skip = tick;
                yield return tick;
            }
            switch (rule.Frequency)
            {
                case Frequency.Monthly:
                    // Rewinds to the first of the month, or to 1 January for yearly rules, keeping
                    // the time of day. The daily walk then offers every day to the filters.
                    tick = new DateTime(tick.Year, tick.Month, 1, tick.Hour, tick.Minute, tick.Second, tick.Millisecond);
                    break;
                case Frequency.Yearly:
                    tick = new DateTime(tick.Year, 1, 1, tick.Hour, tick.Minute, tick.Second, tick.Millisecond);
                    break;
            }
            while (span != TimeSpan.Zero)
            {
                if (_timeoutElapsed)
                {
                    throw new TimeoutException();
                }
                // Avoids yielding the shifted instant a second time.
                if (skip != tick)
                {
                    yield return tick;
                }
                try
                {
                    tick += span;
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new TimeoutException();
                }
            }
        }
        /// <summary>
        /// Monthly and yearly return zero, which tells Timeline to use calendar stepping. Any other
        /// frequency throws ArgumentOutOfRangeException.
        /// </summary>
        private TimeSpan GetSpan(RecurrenceRule rule, int interval)
        {
            switch (rule.Frequency)
            {
                case Frequency.Secondly:
                    return TimeSpan.FromSeconds(interval);
                case Frequency.Minutely:
                    return TimeSpan.FromMinutes(interval);
                case Frequency.Hourly:
                    return TimeSpan.FromHours(interval);
                case Frequency.Daily:
                    return TimeSpan.FromDays(interval);
                case Frequency.Weekly:
                    return TimeSpan.FromDays(7 * interval);
                case Frequency.Monthly:
                case Frequency.Yearly:
                    return TimeSpan.Zero;
                default:
                    throw new ArgumentOutOfRangeException("rule");
            }
        }
        /// <summary>
        /// Picks the finest By unit that is coarser than the frequency, checking seconds first.
        /// Example: a weekly rule with both ByDayList and ByHourList steps by 1 hour. The checks
        /// rely on Frequency values rising from Secondly to Yearly.
        /// </summary>
        private TimeSpan GetSubspan(RecurrenceRule rule, TimeSpan span)
        {
            var result = span;
            if (rule.BySecondList != null && rule.BySecondList.Length != 0 && rule.Frequency > Frequency.Secondly)
            {
                result = TimeSpan.FromSeconds(1);
            }
            else if (rule.ByMinuteList != null && rule.ByMinuteList.Length != 0 &&
                     rule.Frequency > Frequency.Minutely)
            {
                result = TimeSpan.FromMinutes(1);
            }
            else if (rule.ByHourList != null && rule.ByHourList.Length != 0 && rule.Frequency > Frequency.Hourly)
            {
                result = TimeSpan.FromHours(1);
            }
            else if (rule.ByDayList != null && rule.ByDayList.Length != 0 && rule.Frequency > Frequency.Daily)
            {
                result = TimeSpan.FromDays(1);
            }
            return result;
        }
        /// <summary>
        /// Uses the same conditions as GetSubspan, so a finer step exists exactly when this returns
        /// true.
        /// </summary>
        private bool HasExpansions(RecurrenceRule rule)
        {
            var expandsByDay = rule.ByDayList != null && rule.ByDayList.Length != 0 && rule.Frequency > Frequency.Daily;
            var expandsByHour = rule.ByHourList != null && rule.ByHourList.Length != 0 &&
                             rule.Frequency > Frequency.Hourly;
            var expandsByMinute = rule.ByMinuteList != null && rule.ByMinuteList.Length != 0 &&
                               rule.Frequency > Frequency.Minutely;
            var expandsBySecond = rule.BySecondList != null && rule.BySecondList.Length != 0 &&
                               rule.Frequency > Frequency.Secondly;

            return expandsBySecond || expandsByMinute || expandsByHour || expandsByDay;
        }
        /// <summary>
        /// Measures from the set's StartDate: the tick is usable when, after whole intervals are
        /// removed, less than one frequency unit is left. Example: weekly with interval 2 and 9
        /// days left over gives 9 ≥ 7, which is false.
        /// </summary>
        private bool CanUseSubspan(DateTime tick, RecurrenceRule rule, int interval)
        {
            var wholeSpan = tick - _recurrenceSet.StartDate;
            var wholeIntervalElapsed = GetWholeInterval(wholeSpan, rule, interval);
            return wholeSpan - wholeIntervalElapsed < GetSpan(rule, 1);
        }
        /// <summary>
        /// Truncates to whole intervals. Example: weekly, 20 days, interval 2 gives 20 / 14 = 1, so
        /// 14 days. Daily, monthly and yearly all count in days.
        /// </summary>
        private TimeSpan GetWholeInterval(TimeSpan currentSpan, RecurrenceRule rule, int interval)
        {
            switch (rule.Frequency)
            {
                case Frequency.Secondly:
                    return TimeSpan.FromSeconds(((long)currentSpan.TotalSeconds / interval) * interval);
                case Frequency.Minutely:
                    return TimeSpan.FromMinutes(((long)currentSpan.TotalMinutes / interval) * interval);
                case Frequency.Hourly:
                    return TimeSpan.FromHours(((long)currentSpan.TotalHours / interval) * interval);
                case Frequency.Weekly:
                    return TimeSpan.FromDays(currentSpan.Days / (7 * interval) * 7 * interval);
                case Frequency.Daily:
                case Frequency.Monthly:
                case Frequency.Yearly:
                    return TimeSpan.FromDays(currentSpan.Days / interval * interval);
                default:
                    throw new ArgumentOutOfRangeException("rule");
            }
        }
        /// <summary>
        /// Moves a past origin forward by whole intervals without passing now. Example: hourly,
        /// interval 3, origin 10 hours ago gives floor(10 / 3) * 3 = 9 hours. Monthly and yearly
        /// origins are not moved.
        /// </summary>
        private static DateTime ShiftOriginToPresent(DateTime origin, RecurrenceRule rule)
        {
            var interval = Math.Max(1, rule.Interval);
            var now = DateTime.Now;
            if (origin > now)
            {
                return origin;
            }
            var spanToPresent = now - origin;
            TimeSpan shift;
            switch (rule.Frequency)
            {
                case Frequency.Secondly:
                    shift = TimeSpan.FromSeconds(Math.Floor(spanToPresent.TotalSeconds / interval) * interval);
                    break;
                case Frequency.Minutely:
                    shift = TimeSpan.FromMinutes(Math.Floor(spanToPresent.TotalMinutes / interval) * interval);
                    break;
                case Frequency.Hourly:
                    shift = TimeSpan.FromHours(Math.Floor(spanToPresent.TotalHours / interval) * interval);
                    break;
                case Frequency.Daily:
                    shift = TimeSpan.FromDays(Math.Floor(spanToPresent.TotalDays / interval) * interval);
                    break;
                case Frequency.Weekly:
                    shift = TimeSpan.FromDays(Math.Floor(spanToPresent.TotalDays / 7 / interval) * 7 * interval);
                    break;
                case Frequency.Monthly:
                case Frequency.Yearly:
                    shift = TimeSpan.Zero;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("rule");
            }
            return origin + shift;
        }

        /// <summary>
        /// Per-rule progress that is serialized into the log: Origin is the last tick found for the
        /// rule, and Occurrence is the count that Hit skips.
        /// </summary>
        [DataContract]
        private class RuleState
        {
            [DataMember]
            public DateTime Origin;
            [DataMember]
            public int Occurrence;
        }
    }
}
