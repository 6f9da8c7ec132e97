/*
 * Wraps a stored job entry template in the same way: the policy can edit the stored record,
 * replace it with another IJobEntryTemplate, or remove it, and Save applies that to the data
 * context. In storage mode the accession code and priority are read and written directly on the
 * record. The job, by contrast, is deserialized once into a field and serialized back only on
 * Save. During Save the stored Version is derived by comparing the new job bytes with the stored
 * ones, so it counts actual job changes rather than saves.
 */
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;
using Schedule = QuaveRen.Server.Controller.Data.Schedule;
using JobEntryPriority = QuaveRen.Server.Journal.JobEntryPriority;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class JobEntryTemplate : IJobEntryTemplate
    {
        private Data.JobEntryTemplate _storage;
        private IJobEntryTemplate _value;
        private bool _useStorage;
        /// <summary>
        /// Deserialized job used in storage mode. Changes to it reach the record only when Save
        /// serializes it.
        /// </summary>
        private IJob _job;

        #region Constructor

        public JobEntryTemplate(Data.JobEntryTemplate storage)
        {
            _storage = storage;
            UseStorage = _storage != null;
        }

        #endregion

        #region Public Members

        public IJobEntryTemplate Value
        {
            get
            {
                if (_value != null)
                    return _value;

                return UseStorage ? this : null;
            }
            set
            {
                UseStorage = false;
                _value = value;
            }
        }

        #endregion

        #region Private

        private bool UseStorage
        {
            get
            {
                return _useStorage;
            }
            set
            {
                _useStorage = value;
                _job = _useStorage ? Deserialize(_storage.Data) : null;
            }
        }
        #endregion

        #region IJobEntryTemplate implementation

        public string AccessionCode
        {
            get
            {
                if (_value != null)
                    return _value.AccessionCode;

                return UseStorage ? _storage.AccessionCode : null;
            }
            set
            {
                if (_value != null)
                {
                    _value.AccessionCode = value;
                }
                else if (UseStorage)
                {
                    _storage.AccessionCode = value;
                }
            }
        }

        public JobEntryPriority Priority
        {
            get
            {
                if (_value != null)
                    return _value.Priority;

                // With no value and no storage, the template reports Low priority, and Version
                // below reports 0.
                return UseStorage ? _storage.Priority : JobEntryPriority.Low;
            }
            set
            {
                if (_value != null)
                {
                    _value.Priority = value;
                }
                else if (UseStorage)
                {
                    _storage.Priority = value;
                }
            }
        }

        /// <summary>
        /// Read-only here. The stored number changes only in CopyData during Save.
        /// </summary>
        public int Version
        {
            get
            {
                if (_value != null)
                    return _value.Version;

                return UseStorage ? _storage.Version : 0;
            }
        }

        public IJob Job
        {
            get
            {
                return _value != null ? _value.Job : _job;
            }
            set
            {
                if (_value != null)
                {
                    _value.Job = value;
                }
                else if (UseStorage)
                {
                    _job = value;
                }
            }
        }

        #endregion

        #region Public

        public void Save(ScheduleDataContext dc, Data.Policy policy)
        {
            // remove garbage
            if (_storage != null)
            {
                var trackedStorage = dc.JobEntryTemplates.Find(_storage.Id);
                if (trackedStorage == null)
                    return;

                if (UseStorage)
                {
                    // Storage mode keeps the accession code and priority already written to the
                    // record, and only refreshes the job bytes and version.
                    CopyData();
                    dc.ApplyJobEntryTemplateChanges(_storage);
                    policy.JobEntryTemplate = trackedStorage;
                    return;
                }

                if (_value != null)
                {
                    CopyValue();
                    dc.ApplyJobEntryTemplateChanges(_storage);
                    policy.JobEntryTemplate = trackedStorage;
                    return;
                }

                policy.JobEntryTemplate = null;
                dc.JobEntryTemplates.Remove(trackedStorage);
                return;
            }

            if (_value != null)
            {
                // A first insert starts from a blank record, so CopyData sees null Data and sets
                // Version to 1.
                _storage = new Data.JobEntryTemplate();
                CopyValue();
                dc.JobEntryTemplates.Add(_storage);
                policy.JobEntryTemplate = _storage;
            }
        }

        #endregion

        #region Private

        private void CopyValue()
        {
            // A replacement with a null or empty accession code gets a fresh GUID string, so a
            // saved replacement always carries a code.
            _storage.AccessionCode = string.IsNullOrEmpty(_value.AccessionCode) ? System.Guid.NewGuid().ToString() : _value.AccessionCode;
            _storage.Priority = _value.Priority;
            CopyData();
        }

        private void CopyData()
        {
            // Job returns the assigned value's job when one exists, and the deserialized local job
            // otherwise, which covers both Save paths.
            var data = Serialize(Job);
            // Take a stored record at version 3. If the job bytes change it goes to 4, and
            // identical bytes keep it at 3. Clearing the job, or saving a job where none was
            // stored, resets it to 1.
            if (_storage.Data == null || data == null)
            {
                _storage.Version = 1;
            }
            else if (!data.SequenceEqual(_storage.Data))
            {
                _storage.Version++;
            }
            _storage.Data = data;
        }

        private static IJob Deserialize(byte[] job)
        {
            if (job == null)
            {
                return null;
            }

            return job.FromBinaryData<IJob>();
        }

        private static byte[] Serialize(IJob job)
        {
            return job == null ? null : job.ToBinaryData();
        }

        #endregion
    }
}
