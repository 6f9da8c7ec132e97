using System;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    /// <summary>
    /// Defines methods required to manage schedules.
    /// </summary>
    internal interface ICalendar
    {
        /// <summary>
        /// Occurs each time a schedule time has come.
        /// </summary>
        event Action<long, DateTime> Event;

        /// <summary>
        /// Inserts a schedule time calculated from the specified recurrence set in a persistent store.
        /// </summary>
        /// <param name="dc">The data context associated with a persistent store.</param>
        /// <param name="schedule">The schedule instance associated with the specified recurrence set.</param>
        /// <param name="value">The recurrence set representing a schedule.</param>
        void Insert(ScheduleDataContext dc, Schedule schedule, RecurrenceSet value);

        /// <summary>
        /// Updates a schedule time calculated from the specified recurrence set in a persistent store.
        /// </summary>
        /// <param name="dc">The data context associated with a persistent store.</param>
        /// <param name="schedule">The schedule instance associated with the specified recurrence set.</param>
        /// <param name="value">The recurrence set representing a schedule.</param>
        void Update(ScheduleDataContext dc, Schedule schedule, RecurrenceSet value);

        /// <summary>
        /// Removes a schedule time calculated from the specified recurrence set from a persistent store.
        /// </summary>
        /// <param name="dc">The data context associated with a persistent store.</param>
        /// <param name="schedule">The schedule instance associated with the specified recurrence set.</param>
        /// <param name="value">The recurrence set representing a schedule.</param>
        void Remove(ScheduleDataContext dc, Schedule schedule, RecurrenceSet value);
    }
}
