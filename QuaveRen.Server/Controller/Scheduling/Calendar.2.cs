namespace QuaveRen.Server.Controller.Scheduling
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using Data;
	using Diagnostics;
	using QuaveRen.Server.Scheduling;

	/// <summary>
	/// Represents the timer which sends occurrence events.
	/// </summary>
	internal class Calendar : ICalendar
	{
		#region Fields (5)

		/// <summary>
		/// Shared with the owner of this calendar; occurrence handling and loading take its write
		/// lock before the local monitor, so callers that already hold it never see a half-applied
		/// occurrence.
		/// </summary>
		private readonly ReaderWriterLockSlim _lock;
		/// <summary>
		/// Guards the recurrence map, the next item and the timer; every path that touches them
		/// runs inside this monitor.
		/// </summary>
		private readonly object _syncRoot;
		private readonly Dictionary<long, RecurrenceItem> _recurrences;

		/// <summary>
		/// The recurrence with the earliest finite next occurrence, or null when nothing is due;
		/// only this item has a live timer.
		/// </summary>
		private RecurrenceItem _nextItem;
		private Timer _timer;

		#endregion Fields

		#region Constructors (1)

		/// <summary>
		/// Initializes a new instance of the <see cref="Calendar"/> class.
		/// </summary>
		/// <param name="syncLock">The synchronization lock.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="syncLock"/> is <c>null</c>.</exception>
		public Calendar(ReaderWriterLockSlim syncLock)
		{
			if (syncLock == null)
			{
				throw new ArgumentNullException("syncLock");
			}

			// The lock is only stored, never created here, so its lifetime belongs to the caller.
			_lock = syncLock;
			_syncRoot = new object();
			_recurrences = new Dictionary<long, RecurrenceItem>();
			_nextItem = null;

			// Loads persisted recurrences and arms the timer before the constructor returns, so an
			// occurrence already past due can fire during construction.
			Initialize();
		}

		#endregion Constructors

		#region Events (1)

		/// <summary>
		/// Occurs when a calendar event happens.
		/// </summary>
		public event Action<long, DateTime> Event;

		#endregion Events

		#region Public Methods (3)

		/// <summary>
		/// Inserts the specified schedule into calendar.
		/// </summary>
		/// <param name="dc">The data context.</param>
		/// <param name="schedule">The schedule.</param>
		/// <param name="value">The recurrence set value.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="dc"/> or <paramref name="schedule"/> is <c>null</c>.</exception>
		/// <exception cref="System.InvalidOperationException">The recurrence set with the specified id is already registered.</exception>
		public void Insert(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value)
		{
			// create new recurrence set
			var recurrence = new RecurrenceItem(schedule.Id, value);
			lock (_syncRoot)
			{
				// Add throws on a duplicate id before anything is written to storage.
				_recurrences.Add(schedule.Id, recurrence);

				// write recurrence to storage so it can occur after restart
				try
				{
					// Persisting inside the monitor keeps memory and storage in step; if saving
					// fails the catch below removes the entry again, so a failed insert leaves no
					// trace in memory.
					dc.AddToScheduleLogs(new ScheduleLog
					{
						Schedule = schedule,
						IsActive = recurrence.NextOccurrence < DateTime.MaxValue,
						LastOccurrence = recurrence.LastOccurrence,
						Count = recurrence.Count,
						Data = recurrence.State
					});
					dc.SaveChanges();
				}
				catch
				{
					_recurrences.Remove(schedule.Id);
					throw;
				}

				// driven by non-infinity and more close to now than others
				if (_nextItem == null || recurrence.NextOccurrence < _nextItem.NextOccurrence)
				{
					// An item that never occurs must not drive the timer; it would be compared
					// against MaxValue forever.
					if (recurrence.NextOccurrence != DateTime.MaxValue)
					{
						_nextItem = recurrence;
						UpdateTimer();
					}
				}
			}
		}

		/// <summary>
		/// Updates the specified schedule in calendar.
		/// </summary>
		/// <param name="dc">The data context.</param>
		/// <param name="schedule">The schedule.</param>
		/// <param name="value">The recurrence set value.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="dc"/> or <paramref name="schedule"/> is <c>null</c>.</exception>
		/// <exception cref="System.InvalidOperationException">The recurrence set with the specified id is not registered.</exception>
		public void Update(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value)
		{
			// create new recurrence set
			var recurrence = new RecurrenceItem(schedule.Id, value);
			lock (_syncRoot)
			{
				if (!_recurrences.ContainsKey(schedule.Id))
				{
					throw new InvalidOperationException("The recurrence set with the specified id is not registered.");
				}

				// Reference comparison against the old item: if it was driving the timer, the next
				// item is cleared so the new recurrence, or a later occurrence, takes over.
				if (_nextItem != null && _recurrences[schedule.Id] == _nextItem)
				{
					// should refresh next item
					_nextItem = null;
				}

				// store the new one
				_recurrences[schedule.Id] = recurrence;

				// update anything in storage
				var log = dc.ScheduleLogs.First(x => x.ScheduleId == schedule.Id);
				// A log stays active only while a finite next occurrence exists.
				log.IsActive = recurrence.NextOccurrence < DateTime.MaxValue;
				log.LastOccurrence = recurrence.LastOccurrence;
				log.Count = recurrence.Count;
				log.Data = recurrence.State;
				dc.SaveChanges();

				if (_nextItem == null)
				{
					_nextItem = GetNextItem();
					UpdateTimer();
				}

				// driven by non-infinity and more close to now than others
				if (_nextItem == null || recurrence.NextOccurrence < _nextItem.NextOccurrence)
				{
					if (recurrence.NextOccurrence != DateTime.MaxValue)
					{
						_nextItem = recurrence;
						UpdateTimer();
					}
				}
			}
		}

		/// <summary>
		/// Removes the specified schedule from calendar.
		/// </summary>
		/// <param name="dc">The data context.</param>
		/// <param name="schedule">The schedule.</param>
		/// <param name="value">The recurrence set value.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="dc"/> or <paramref name="schedule"/> is <c>null</c>.</exception>
		/// <exception cref="System.InvalidOperationException">The recurrence set with the specified id is not registered.</exception>
		public void Remove(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value)
		{
			lock (_syncRoot)
			{
				if (!_recurrences.ContainsKey(schedule.Id))
				{
					throw new InvalidOperationException("The recurrence set with the specified id is not registered.");
				}

				// remove schedule log from storage
				var log = dc.ScheduleLogs.First(x => x.ScheduleId == schedule.Id);
				// Storage is deleted before memory, so a failed save leaves the recurrence
				// registered and still firing.
				dc.DeleteObject(log);
				dc.SaveChanges();

				// remove recurrence
				_recurrences.Remove(schedule.Id);

				// change the next item to some other
				if (_nextItem != null && _nextItem.Id == schedule.Id)
				{
					// Only when the removed item was driving the timer does the whole map need to
					// be scanned again.
					_nextItem = GetNextItem();
					UpdateTimer();
				}
			}
		}

		#endregion Public Methods

		#region Private Methods (5)

		/// <summary>
		/// Gets the next item.
		/// </summary>
		/// <returns>Next item or <c>null</c> if there is no more recurrence sets.</returns>
		private RecurrenceItem GetNextItem()
		{
			RecurrenceItem result = null;
			// A linear scan over all recurrences; ties keep the first one found.
			foreach (var item in _recurrences)
			{
				if (result == null || item.Value.NextOccurrence < result.NextOccurrence)
				{
					result = item.Value;
				}
			}

			// although there could be some items, they should not occur
			if (result != null && result.NextOccurrence == DateTime.MaxValue)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Updates the timer.
		/// </summary>
		private void UpdateTimer()
		{
			if (_timer != null)
			{
				// At most one timer exists; the old one is disposed so a stale callback for an
				// earlier next item cannot fire later.
				_timer.Dispose();
				_timer = null;
			}

			if (_nextItem != null)
			{
				var time = _nextItem.NextOccurrence - DateTime.Now;
				if (time > TimeSpan.Zero)
				{
					// Waits longer than a day are split into one-day steps that just re-arm the
					// timer, keeping the wait within what Timer accepts and picking up clock
					// changes. For example, 3.5 days away gives three maintenance wakeups, then a
					// timer of about 12 hours. Negative disables periodic repeats.
					_timer = time > Maintenance ? 
						new Timer(OnMaintenance, null, Maintenance, Negative) :
						new Timer(OnOccurance, _nextItem.Id, time, Negative);
				}
				else
				{
					// Already due: fires at once on a timer thread, after the monitor is released.
					_timer = new Timer(OnOccurance, _nextItem.Id, TimeSpan.Zero, Negative);
				}
			}
		}

		/// <summary>
		/// Called on maintenance breakthrough to allow timer wait more.
		/// </summary>
		/// <param name="state">The state.</param>
		private void OnMaintenance(object state)
		{
			lock (_syncRoot)
			{
				UpdateTimer();
			}
		}

		/// <summary>
		/// Called on occurance to send events.
		/// </summary>
		/// <param name="state">The state.</param>
		private void OnOccurance(object state)
		{
			using (var dc = new ScheduleDataContext())
			{
				_lock.EnterWriteLock();
				try
				{
					ScheduleLog log;
					RecurrenceItem item;
					lock (_syncRoot)
					{
						// A timer that fires after the next item changed carries the old id in its
						// state and is ignored.
						if (_nextItem == null)
						{
							return;
						}
						var id = _nextItem.Id;
						if (!Equals(id, state))
						{
							return;
						}
						if (Event != null)
						{
							try
							{
								// notify listeners about this occurrence only if time is equals or more than now
								// if timer fired earlier (why is that happened?) then next system time will not match
								// expected time of the occurrence and therefore it could lead to skipping events.
								Event(
									id, 
									_nextItem.NextOccurrence > DateTime.Now ? _nextItem.NextOccurrence : DateTime.Now);
							}
							catch (Exception exception)
							{
								// A listener failure is only traced, so the recurrence still
								// advances and the calendar keeps running.
								DiagContext.Controller.TraceError("Calendar Event failed: {0}", exception);
							}
						}
						// Builds the advanced recurrence from the current one, and swaps it into
						// the map before the next item is chosen again.
						item = new RecurrenceItem(_nextItem);
						_recurrences[id] = item;

						// refresh and schedule next occurrence
						_nextItem = GetNextItem();
						UpdateTimer();

						// refresh log
						log = dc.ScheduleLogs.FirstOrDefault(x => x.ScheduleId == id);

						// A recurrence with no log row still advances in memory; only the
						// persisting step is skipped.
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

		/// <summary>
		/// Initializes the specified data context and builds the specified list of recurrence items.
		/// </summary>
		private void Initialize()
		{
			using (var dc = new ScheduleDataContext())
			{
				_lock.EnterWriteLock();
				try
				{
					lock (_syncRoot)
					{
						// Include loads each log's schedule in the same query so Schedule can be
						// built from it.
						foreach (var log in dc.ScheduleLogs.Include("Schedule"))
						{
							var recurrence = new RecurrenceItem(log, new Schedule(this, log.Schedule));
							_recurrences.Add(log.ScheduleId, recurrence);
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

		#endregion Private Methods

		#region Others

		/// <summary>
		/// Minus one tick disables the timer's periodic signalling, so each timer fires once.
		/// </summary>
		private static readonly TimeSpan Negative = TimeSpan.FromTicks(-1);
		/// <summary>
		/// Longest single timer wait; longer waits are split into maintenance wakeups.
		/// </summary>
		private static readonly TimeSpan Maintenance = TimeSpan.FromDays(1);

		#endregion Others
	}
}
