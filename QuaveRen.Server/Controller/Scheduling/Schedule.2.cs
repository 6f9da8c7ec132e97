/*
 * Wraps one policy's schedule so callers can edit it in memory and persist it later. It either
 * edits the stored schedule row or holds a replacement ISchedule set through Value. Enabled and
 * RecurrenceSet read and write the replacement when there is one, and otherwise the stored row.
 * Save then compares the result with the database row and updates, inserts or deletes that row,
 * keeping the calendar in step. The calendar gets Insert, Update or Remove according to whether
 * the schedule was, and now is, enabled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class Schedule : ISchedule
    {
        private readonly ICalendar _calendar;
        /// <summary>
        /// Persisted row; null when no schedule exists yet, until Save creates one from a non-null
        /// Value.
        /// </summary>
        private QuaveRen.Server.Controller.Data.Schedule _storage;
        /// <summary>
        /// Replacement schedule; while non-null, every property read and write goes to it and the
        /// stored row is left alone until Save copies it over.
        /// </summary>
        private ISchedule _value;
        private bool _useStorage;
        /// <summary>
        /// Deserialized copy of the stored recurrence bytes; edits stay here and reach the row only
        /// when Save serializes them back.
        /// </summary>
        private RecurrenceSet _recurrenceSet;

        public Schedule(ICalendar calendar, QuaveRen.Server.Controller.Data.Schedule storage)
        {
            if (calendar == null)
            {
                throw new ArgumentNullException("calendar");
            }

            _calendar = calendar;
            _storage = storage;
            // Storage mode starts only when a row was given, so the UseStorage setter never
            // dereferences a null _storage here.
            UseStorage = (_storage != null);
        }

        public ISchedule Value
        {
            get
            {
                // With no replacement, Value exposes this object while the stored row is in use,
                // and null otherwise, which reads as "no schedule".
                return _value ?? (UseStorage ? this : null);
            }

            set
            {
                // Any assignment, null included, leaves storage mode, and nothing shown turns it
                // back on; a null value therefore makes Save delete the stored row.
                UseStorage = false;
                _value = value;
            }
        }

        private bool UseStorage
        {
            get 
            {
                return _useStorage; 
            }

            set
            {
                _useStorage = value;
                // Turning storage mode on reloads the recurrence set from the row's bytes and
                // discards in-memory edits; turning it off clears the cached set.
                _recurrenceSet = _useStorage ? Deserialize(_storage.RecurrenceSet) : null;
            }
        }

        public bool Enabled
        {
            get
            {
                // With neither a replacement nor storage mode, the schedule reads as disabled, and
                // the setter below ignores writes.
                return (_value != null) ? _value.Enabled : (UseStorage && _storage.Enabled);
            }

            set
            {
                if (_value != null)
                {
                    _value.Enabled = value;
                }
                else if (UseStorage)
                {
                    _storage.Enabled = value;
                }
            }
        }

        public RecurrenceSet RecurrenceSet
        {
            get
            {
                return (_value != null) ? _value.RecurrenceSet : _recurrenceSet;
            }

            set
            {
                if (_value != null)
                {
                    _value.RecurrenceSet = value;
                }
                else if (UseStorage)
                {
                    // Only the cached copy changes; the row's bytes are rewritten in Save.
                    _recurrenceSet = value;
                }
            }
        }

        /// <summary>
        /// The persisted outcome depends on the state. In storage mode the row is updated. With a
        /// replacement the row is overwritten from it, or created when no row exists. When Value
        /// was set to null the row is deleted. The calendar is then told to match.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000", Justification = "_calendar.Remove disposes owned object.")]
        public void Save(ScheduleDataContext dc, Data.Policy policy)
        {
            if (_storage != null)
            {
                object entity;
                // If the row is no longer in the database, nothing is saved and the calendar is
                // left untouched.
                if (!dc.TryGetObjectByKey(_storage.EntityKey, out entity))
                {
                    return;
                }

                if (UseStorage)
                {
                    // Read before ApplyScheduleChanges, which overwrites the entity's values, so
                    // the old state can be compared. For example, a row that was false and is now
                    // true leads to Insert.
                    bool enabled = ((Data.Schedule)entity).Enabled;
                    _storage.RecurrenceSet = Serialize(_recurrenceSet);
                    dc.ApplyScheduleChanges(_storage);
                    dc.SaveChanges();

                    // A change from disabled to enabled inserts the schedule into the calendar,
                    // and enabled to disabled removes it. Staying enabled updates its recurrence,
                    // and staying disabled does nothing.
                    if (_storage.Enabled != enabled)
                    {
                        if (_storage.Enabled)
                        {
                            _calendar.Insert(dc, (Data.Schedule)entity, _recurrenceSet);
                        }
                        else
                        {
                            _calendar.Remove(dc, (Data.Schedule)entity, _recurrenceSet);
                        }
                    }
                    else
                    {
                        if (_storage.Enabled)
                        {
                            _calendar.Update(dc, (Data.Schedule)entity, _recurrenceSet);
                        }
                    }

                    return;
                }
                
                if (_value != null)
                {
                    bool enabled = ((Data.Schedule)entity).Enabled;
                    CopyValue();
                    dc.ApplyScheduleChanges(_storage);
                    dc.SaveChanges();

                    if (_storage.Enabled != enabled)
                    {
                        if (_storage.Enabled)
                        {
                            _calendar.Insert(dc, (Data.Schedule)entity, _value.RecurrenceSet);
                        }
                        else
                        {
                            _calendar.Remove(dc, (Data.Schedule)entity, _value.RecurrenceSet);
                        }
                    }
                    else
                    {
                        if (_storage.Enabled)
                        {
                            _calendar.Update(dc, (Data.Schedule)entity, _value.RecurrenceSet);
                        }
                    }

                    return;
                }

                // No replacement and not in storage mode means the schedule was cleared. An
                // enabled row is removed from the calendar before being detached from the policy
                // and deleted.
                if (_storage.Enabled)
                {
                    _calendar.Remove(dc, (Data.Schedule)entity, _recurrenceSet);
                }

                policy.Schedule = null;
                dc.DeleteObject(entity);
                dc.SaveChanges();
            }
            else
            {
                // With no stored row and no replacement, there is nothing to persist and Save does
                // nothing.
                if (_value != null)
                {
                    _storage = new QuaveRen.Server.Controller.Data.Schedule();
                    CopyValue();
                    policy.Schedule = _storage;
                    dc.AddToSchedules(_storage);
                    dc.SaveChanges();

                    if (_storage.Enabled)
                    {
                        _calendar.Insert(dc, _storage, _value.RecurrenceSet);
                    }
                }
            }
        }

        /// <summary>
        /// Needs both _storage and _value to be non-null; callers ensure this before calling.
        /// </summary>
        private void CopyValue()
        {
            _storage.Enabled = _value.Enabled;
            _storage.RecurrenceSet = Serialize(_value.RecurrenceSet);
        }

        /// <summary>
        /// A null byte array stands for "no recurrence" and maps to null rather than reaching the
        /// serializer.
        /// </summary>
        private static RecurrenceSet Deserialize(byte[] recurrenceSet)
        {
            if (recurrenceSet == null)
            {
                return null;
            }

            return RecurrenceSetSerializer.Deserialize(recurrenceSet);
        }

        /// <summary>
        /// Mirrors Deserialize, so a null recurrence set is stored as a null column value.
        /// </summary>
        private static byte[] Serialize(RecurrenceSet recurrenceSet)
        {
            if (recurrenceSet == null)
            {
                return null;
            }

            return RecurrenceSetSerializer.Serialize(recurrenceSet);
        }
    }
}
