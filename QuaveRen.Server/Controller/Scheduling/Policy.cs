/*
 * Exposes a stored policy record through IPolicy. Scalar properties pass straight through to the
 * record, while the schedule, distribution, cache policy and job entry template are handed to
 * wrapper objects built from the record's related records. Those wrappers keep pending changes in
 * memory until Save. Save opens a fresh data context, takes the shared write lock and finds the
 * policy again by id. Each wrapper then applies its state against that tracked record before a
 * single SaveChanges call. If the policy is no longer found, nothing is written.
 */
using System;
using System.Threading;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class Policy : IPolicy
    {
        /// <summary>
        /// Lock supplied by the caller and shared with its other users. Save holds its write lock
        /// for the whole database update.
        /// </summary>
        readonly ReaderWriterLockSlim _lock;
        readonly Data.Policy _storage;
        readonly Schedule _schedule;
        readonly Distribution _distribution;
        readonly CachePolicy _cachePolicy;
        readonly JobEntryTemplate _jobEntry;
        
        public Policy(ICalendar calendar, ReaderWriterLockSlim syncLock, Data.Policy storage)
        {
            if (calendar == null) throw new ArgumentNullException("calendar");
            if (syncLock == null) throw new ArgumentNullException("syncLock");
            if (storage == null) throw new ArgumentNullException("storage");

            _lock = syncLock;
            _storage = storage;

            // Related records may be null. The distribution and job entry wrappers built from null
            // storage report a null Value until a replacement is assigned.
            _schedule = new Schedule(calendar, _storage.Schedule);
            _distribution = new Distribution(_storage.Distribution);
            _cachePolicy = new CachePolicy(_storage.CachePolicy);
            _jobEntry = new JobEntryTemplate(_storage.JobEntryTemplate);
        }

        #region IPolicy Members

        public Guid Id
        {
            get { return _storage.Id; }
        }

        public string TargetId
        {
            get { return _storage.TargetId; }
            set { _storage.TargetId = value; }
        }

        public string ParentId
        {
            get { return _storage.ParentId; }
            set { _storage.ParentId = value; }
        }

        public string Name
        {
            get { return _storage.Name; }
            set { _storage.Name = value; }
        }

        public DateTime CreationDate
        {
            get { return _storage.CreationDate; }
            set { _storage.CreationDate = value; }
        }

        public string CreatedBy
        {
            get { return _storage.CreatedBy; }
            set { _storage.CreatedBy = value; }
        }

        public DateTime ModifiedDate
        {
            get { return _storage.ModifiedDate; }
            set { _storage.ModifiedDate = value; }
        }

        public string ModifiedBy
        {
            get { return _storage.ModifiedBy; }
            set { _storage.ModifiedBy = value; }
        }

        public ISchedule Schedule
        {
            get { return _schedule.Value; }
            set { _schedule.Value = value; }
        }

        public IDistribution Distribution
        {
            get { return _distribution.Value; }
            set { _distribution.Value = value; }
        }

        public ICachePolicy CachePolicy
        {
            get { return _cachePolicy.Value; }
            set { _cachePolicy.Value = value; }
        }

        public IJobEntryTemplate JobEntry
        {
            get { return _jobEntry.Value; }
            set { _jobEntry.Value = value; }
        }

        public PolicyType PolicyType
        {
            // The record stores the type as an unsigned number. The casts convert both ways
            // without checking that the number is a defined PolicyType member.
            get { return (PolicyType)_storage.Type; }
            set { _storage.Type = (uint)value; }
        }

        public string SharedPolicyTemplateId
        {
            get { return _storage.SharedPolicyTemplateId; }
            set { _storage.SharedPolicyTemplateId = value; }
        }
        
        #endregion

        #region Public

        public void Save()
        {
            using (var dc = new ScheduleDataContext())
            {
                // The context is created before the lock is taken. The finally block releases the
                // lock even if the lookup or SaveChanges throws.
                _lock.EnterWriteLock();
                try
                {
                    var trackedPolicy = dc.Policies.Find(_storage.Id);
                    if (trackedPolicy != null)
                    {
                        // The policy row is updated first. Each wrapper then receives the tracked
                        // policy to relink and records its own changes, and the single SaveChanges
                        // commits everything together.
                        dc.ApplyPolicyChanges(_storage);
                        _jobEntry.Save(dc, trackedPolicy);
                        _cachePolicy.Save(dc, trackedPolicy);
                        _distribution.Save(dc, trackedPolicy);
                        _schedule.Save(dc, trackedPolicy);
                        dc.SaveChanges();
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
