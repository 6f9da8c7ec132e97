using System;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Represents an entry of job.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface IJobEntry
    {
        /// <summary>
        /// Identifies the entry's job; Priority orders execution and does not change ScheduledTime.
        /// </summary>
        string AccessionCode { get; }
        JobEntryPriority Priority { get; }
        MergePolicy MergePolicy { get; }
        /// <remarks>Scheduler may obsolesce <see cref="ScheduledTime"/> by time.</remarks>
        DateTime ScheduledTime { get; }
        IJob GetJob();
    }
}
