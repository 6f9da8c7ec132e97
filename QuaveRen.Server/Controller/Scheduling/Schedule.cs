/*
 * Wraps a stored schedule record and an optional replacement ISchedule, and writes edits back to
 * the database and the calendar. While Value is unset, the object serves as its own value: it
 * reads and writes the stored Enabled flag and a recurrence set deserialized from the stored
 * bytes. Setting Value switches to forwarding to the given schedule, or to removal when Value is
 * null. Save saves the context first, then inserts, removes or updates the calendar entry
 * depending on how Enabled changed.
 */
using System;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;
namespace QuaveRen.Server.Controller.Scheduling
{
    internal class Schedule : ISchedule
    {
        private readonly ICalendar _calendar;
        private Data.Schedule _storage;
        private ISchedule _value;
        private bool _useStorage;
        private RecurrenceSet _recurrenceSet;

        /// <summary>
        /// Storage may be null for a schedule not yet saved; the calendar is required.
        /// </summary>
        public Schedule(ICalendar calendar, Data.Schedule storage)
        {
            if (calendar == null)
            {
                throw new ArgumentNullException("calendar");
            }
            _calendar = calendar;
            _storage = storage;
            UseStorage = _storage != null;
        }

        public ISchedule Value
        {
            get
            {
                // With nothing assigned, it returns this object when stored data is in use and
                // null otherwise.
                var value = _value;
                if (value == null)
                {
                    if (!UseStorage)
                    {
                        return null;
                    }
                    value = this;
                }
                return value;
            }
            set
            {
                // Any assignment, including null, drops the stored view; a null value then makes
                // Save delete the record.
                UseStorage = false;
                _value = value;
            }
        }

        /// <summary>
        /// Turning this on deserializes the recurrence set from _storage again, which discards
        /// unsaved edits, and it needs _storage to be non-null. Turning it off clears the set.
        /// </summary>
        private bool UseStorage
        {
            get { return _useStorage; }
            set
            {
                _useStorage = value;
                _recurrenceSet = _useStorage ? Deserialize(_storage.RecurrenceSet) : null;
            }

        }

        #region ISchedule Members

        public bool Enabled
        {
            get
            {
                if (_value == null)
                {
                    // False when there is neither a replacement value nor stored data.
                    return UseStorage && _storage.Enabled;
                }
                return _value.Enabled;
            }
            set
            {
                if (_value != null)
                {
                    _value.Enabled = value;
                    return;
                }
                if (UseStorage)
                {
                    _storage.Enabled = value;
                }
            }
        }

        public RecurrenceSet RecurrenceSet
        {
            get { return _value == null ? _recurrenceSet : _value.RecurrenceSet; }
            set
            {
                if (_value != null)
                {
                    _value.RecurrenceSet = value;
                    return;
                }
                // With neither a value nor stored data, the assignment is ignored.
                if (UseStorage)
                {
                    _recurrenceSet = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Handles four cases: edits to the stored record, a replacement value copied onto the
        /// record, deletion when Value was set to null, and creation of a new record from a value.
        /// </summary>
        public void Save(ScheduleDataContext dc, Data.Policy policy)
        {
            if (_storage != null)
            {
                var schedule = dc.Schedules.Find(_storage.Id);
                // If the record no longer exists in the context, nothing is saved.
                if (schedule == null)
                {
                    return;
                }
                if (UseStorage)
                {
                    // Read from the database record before ApplyScheduleChanges, so the comparison
                    // below sees any change to Enabled.
                    var previousEnabled = schedule.Enabled;
                    _storage.RecurrenceSet = Serialize(_recurrenceSet);

                    dc.ApplyScheduleChanges(_storage);
                    policy.Schedule = schedule;
                    // Changes are saved before the calendar is touched.
                    dc.SaveChanges();
                    if (_storage.Enabled != previousEnabled)
                    {
                        if (_storage.Enabled)
                        {
                            _calendar.Insert(dc, schedule, _recurrenceSet);
                        }
                        else
                        {
                            _calendar.Remove(dc, schedule, _recurrenceSet);
                        }
                    }
                    else if (_storage.Enabled)
                    {
                        _calendar.Update(dc, schedule, _recurrenceSet);
                    }
                }
                else if (_value != null)
                {
                    var previousEnabled = schedule.Enabled;
                    CopyValue();
                    
                    dc.ApplyScheduleChanges(_storage);
                    policy.Schedule = schedule;
                    dc.SaveChanges();
                    if (_storage.Enabled != previousEnabled)
                    {
                        if (_storage.Enabled)
                        {
                            _calendar.Insert(dc, schedule, _value.RecurrenceSet);
                        }
                        else
                        {
                            _calendar.Remove(dc, schedule, _value.RecurrenceSet);
                        }
                    }
                    else if (_storage.Enabled)
                    {
                        _calendar.Update(dc, schedule, _value.RecurrenceSet);
                    }
                }
                else
                {
                    // Removal path: a disabled schedule has no calendar entry, so only an enabled
                    // one is removed from the calendar.
                    if (_storage.Enabled)
                    {
                        _calendar.Remove(dc, schedule, _recurrenceSet);
                    }
                    policy.Schedule = null;
                    dc.Schedules.Remove(schedule);
                    dc.SaveChanges();
                }
            }
            else if (_value != null)
            {
                // Creates the record from the value; it goes into the calendar only when enabled.
                _storage = new Data.Schedule();
                CopyValue();
                policy.Schedule = _storage;
                dc.Schedules.Add(_storage);
                dc.SaveChanges();
                if (_storage.Enabled)
                {
                    _calendar.Insert(dc, _storage, _value.RecurrenceSet);
                }
            }
        }
        /// <summary>
        /// Both fields are taken from the replacement value; the recurrence set is stored as bytes.
        /// </summary>
        private void CopyValue()
        {
            _storage.Enabled = _value.Enabled;
            _storage.RecurrenceSet = Serialize(_value.RecurrenceSet);
        }
        /// <summary>
        /// A null byte array gives a null set, and Serialize below returns null for a null set.
        /// </summary>
        private static RecurrenceSet Deserialize(byte[] recurrenceSet)
        {
            return recurrenceSet == null ? null : Serialization.RecurrenceSetSerializer.Deserialize(recurrenceSet);
        }
        private static byte[] Serialize(RecurrenceSet recurrenceSet)
        {
            return recurrenceSet == null ? null : Serialization.RecurrenceSetSerializer.Serialize(recurrenceSet);
        }
    }
}
