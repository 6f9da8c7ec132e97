/*
 * Keeps a schedule's RecurrenceSet in step through Insert, Update and Remove, each given a
 * ScheduleDataContext; Event passes a long and a DateTime to subscribers.
 */
using System;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal interface ICalendar
    {
        event Action<long, DateTime> Event;

        void Insert(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value);

        void Update(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value);

        void Remove(ScheduleDataContext dc, Data.Schedule schedule, RecurrenceSet value);
    }
}
