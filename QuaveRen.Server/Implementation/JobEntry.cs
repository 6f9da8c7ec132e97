/*
 * Immutable journal entry for a job. It pairs an accession code, priority, merge policy and
 * scheduled time with the job to run. The accession code and the job are required and checked for
 * null. Priority, merge policy and time are taken as given, including default values.
 */
using System;

using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Implementation
{
    public class JobEntry : IJobEntry
    {
        private readonly string _accessionCode;
        private readonly JobEntryPriority _priority;
        private readonly MergePolicy _mergePolicy;
        private readonly DateTime _scheduledTime;
        private readonly IJob _job;

        public JobEntry(string accessionCode, JobEntryPriority priority, MergePolicy mergePolicy,
            DateTime scheduledTime, IJob job)
        {
            if (accessionCode == null)
                throw new ArgumentNullException("accessionCode");

            if (job == null)
                throw new ArgumentNullException("job");

            _accessionCode = accessionCode;
            _mergePolicy = mergePolicy;
            _scheduledTime = scheduledTime;
            _priority = priority;
            _job = job;
        }

        public string AccessionCode
        {
            get { return _accessionCode; }
        }

        public JobEntryPriority Priority
        {
            get { return _priority; }
        }

        public MergePolicy MergePolicy
        {
            get { return _mergePolicy; }
        }

        public DateTime ScheduledTime
        {
            get { return _scheduledTime; }
        }

        /// <summary>
        /// Returns the same instance that was passed to the constructor on every call.
        /// </summary>
        public IJob GetJob()
        {
            return _job;
        }
    }
}
