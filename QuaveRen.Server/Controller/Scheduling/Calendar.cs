/*
 * Keeps every schedule's recurrence state in memory, keyed by schedule id, and mirrors it into
 * ScheduleLogs rows. Only the entry with the earliest next occurrence is tracked, and it is armed
 * on a single one-shot timer. When that timer fires, Event is raised and the entry is replaced by
 * one built from it. The next entry is then chosen and the timer re-armed before the log row is
 * saved. A wait longer than a day is split into daily maintenance ticks that only recompute the
 * wait. All map and timer changes happen under _syncRoot. The timer callback and startup also take
 * the shared write lock first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class Calendar : ICalendar
    {
        private readonly ReaderWriterLockSlim _lock;
        private readonly object _syncRoot;
        
        private readonly Dictionary<long, RecurrenceItem> _recurrences;
        private RecurrenceItem _nextItem;
        private Timer _timer;

        /// <summary>
        /// Used as the period, this makes every timer fire once; each timer is recreated rather
        /// than repeated.
        /// </summary>
        private static readonly TimeSpan Negative = TimeSpan.FromTicks(-1);
        private static readonly TimeSpan Maintenance = TimeSpan.FromDays(1);

        public Calendar(ReaderWriterLockSlim syncLock)
        {
            if (syncLock == null)
            {
                throw new ArgumentNullException("syncLock");
            }
            
            _lock = syncLock;
            _syncRoot = new object();
            
            _recurrences = new Dictionary<long, RecurrenceItem>();
            _nextItem = null;

            Initialize();
        }

        #region Implementation of ICalendar

        public event Action<long, DateTime> Event;

        public void Insert(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value)
        {
            var item = new RecurrenceItem(schedule.Id, value);
            lock (_syncRoot)
            {
                // Dictionary.Add throws on a duplicate schedule id before anything is written.
                _recurrences.Add(schedule.Id, item);
                try
                {
                    dc.ScheduleLogs.Add(new ScheduleLog
                    {
                        Schedule = schedule,
                        IsActive = item.NextOccurrence < DateTime.MaxValue,
                        LastOccurrence = item.LastOccurrence,
                        Count = item.Count,
                        Data = item.State
                    });
                    dc.SaveChanges();
                }
                catch
                {
                    // Undoing the add on a failed save keeps the map in step with the log table.
                    _recurrences.Remove(schedule.Id);
                    throw;
                }

                if (_nextItem != null && item.NextOccurrence >= _nextItem.NextOccurrence)
                {
                    return;
                }
                // DateTime.MaxValue marks a set with no further occurrence, so it is never armed.
                if (item.NextOccurrence == DateTime.MaxValue)
                {
                    return;
                }

                _nextItem = item;
                UpdateTimer();
            }
        }

        public void Update(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value)
        {
            var item = new RecurrenceItem(schedule.Id, value);
            lock (_syncRoot)
            {
                if (!_recurrences.ContainsKey(schedule.Id))
                {
                    throw new InvalidOperationException("The recurrence set with the specified id is not registered.");
                }
                // The replaced entry was the armed one and its new time may be later, so the next
                // entry must be searched for again rather than compared.
                if (_nextItem != null && ReferenceEquals(_recurrences[schedule.Id], _nextItem))
                {
                    _nextItem = null;
                }
                _recurrences[schedule.Id] = item;

                // First throws InvalidOperationException when no log row exists for the schedule.
                var log = dc.ScheduleLogs.First(x => x.ScheduleId == schedule.Id);
                log.IsActive = item.NextOccurrence < DateTime.MaxValue;
                log.LastOccurrence = item.LastOccurrence;
                log.Count = item.Count;
                log.Data = item.State;
                dc.SaveChanges();

                if (_nextItem == null)
                {
                    _nextItem = GetNextItem();
                    UpdateTimer();
                    return;
                }
                if (_nextItem != null && item.NextOccurrence >= _nextItem.NextOccurrence)
                {
                    return;
                }
                if (item.NextOccurrence == DateTime.MaxValue)
                {
                    return;
                }

                _nextItem = item;
                UpdateTimer();
            }
        }

        public void Remove(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value)
        {
            lock (_syncRoot)
            {
                if (!_recurrences.ContainsKey(schedule.Id))
                {
                    throw new InvalidOperationException("The recurrence set with the specified id is not registered.");
                }

                var log = dc.ScheduleLogs.First(x => x.ScheduleId == schedule.Id);
                dc.ScheduleLogs.Remove(log);
                dc.SaveChanges();
                _recurrences.Remove(schedule.Id);

                // Removing any entry other than the armed one leaves the timer as it is.
                if (_nextItem == null || _nextItem.Id != schedule.Id)
                {
                    return;
                }
                _nextItem = GetNextItem();
                UpdateTimer();
            }
        }

        #endregion

        #region private implementation

        /// <summary>
        /// Linear scan for the smallest next occurrence; on a tie the entry met first wins. Returns
        /// null when the map is empty or every entry is at DateTime.MaxValue.
        /// </summary>
        private RecurrenceItem GetNextItem()
        {
            RecurrenceItem next = null;
            foreach (var item in _recurrences)
            {
                if (next == null || item.Value.NextOccurrence < next.NextOccurrence)
                {
                    next = item.Value;
                }
            }
            if (next != null && next.NextOccurrence == DateTime.MaxValue)
            {
                return null;
            }
            return next;
        }

        private void UpdateTimer()
        {
            if (_timer != null)
            {
                // Disposing does not stop a callback already running, so OnOccurrence compares its
                // state id with the armed entry.
                _timer.Dispose();
                _timer = null;
            }
            
            if (_nextItem == null)
            {
                return;
            }

            var wait = _nextItem.NextOccurrence - DateTime.Now;
            // An item that is already due fires at once on a timer thread.
            if (wait <= TimeSpan.Zero)
            {
                _timer = new Timer(OnOccurrence, _nextItem.Id, TimeSpan.Zero, Negative);
            }
            else
            {
                // For example, an occurrence three days away gets a maintenance tick after one
                // day, another after the second day, and then a direct occurrence timer once the
                // remaining wait is a day or less.
                _timer = wait <= Maintenance
                    ? new Timer(OnOccurrence, _nextItem.Id, wait, Negative)
                    : new Timer(OnMaintenance, null, Maintenance, Negative);
            }
        }

        private void OnMaintenance(object state)
        {
            lock (_syncRoot)
            {
                UpdateTimer();
            }
        }

        private void OnOccurrence(object state)
        {
            using (var dc = new ScheduleDataContext())
            {
                _lock.EnterWriteLock();
                try
                {
                    lock (_syncRoot)
                    {
                        // A stale firing finds no armed entry or a different id and does nothing.
                        if (_nextItem == null)
                        {
                            return;
                        }
                        var id = _nextItem.Id;
                        if (!Equals(id, state))
                        {
                            // Available data was updated during the DB connection
                            return;
                        }

                        if (Event != null)
                        {
                            try
                            {
                                // A firing that runs late reports the current time rather than the
                                // missed occurrence time.
                                Event(id, _nextItem.NextOccurrence > DateTime.Now ? _nextItem.NextOccurrence : DateTime.Now);
                            }
                            catch (Exception ex)
                            {
                                // Handler failures are only traced, so the entry still moves on
                                // and the timer is re-armed.
                                DiagContext.Controller.TraceError("Calendar Event failed: " + ex.Message);
                            }
                        }

                        // The fired entry is replaced by a new item built from it, and only then
                        // is the next entry chosen across the whole map.
                        var item = new RecurrenceItem(_nextItem);
                        _recurrences[id] = item;
                        _nextItem = GetNextItem();
                        UpdateTimer();

                        // A missing log row is skipped, leaving only the in-memory state advanced.
                        var log = dc.ScheduleLogs.FirstOrDefault(x => x.ScheduleId == id);
                        if (log == null)
                        {
                            return;
                        }
                        log.IsActive = item.NextOccurrence < DateTime.MaxValue;
                        log.LastOccurrence = item.LastOccurrence;
                        log.Count = item.Count;
                        log.Data = item.State;
                        dc.SaveChanges();
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        private void Initialize()
        {
            using (var dc = new ScheduleDataContext())
            {
                _lock.EnterWriteLock();
                try
                {
                    lock (_syncRoot)
                    {
                        // Include loads each log's Schedule in the same query, and each entry is
                        // rebuilt from its saved log state.
                        foreach (var log in dc.ScheduleLogs.Include("Schedule"))
                        {
                            var item = new RecurrenceItem(log, new Schedule(this, log.Schedule));
                            _recurrences.Add(log.ScheduleId, item);
                        }
                        _nextItem = GetNextItem();
                        UpdateTimer();
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        #endregion
    }
}
