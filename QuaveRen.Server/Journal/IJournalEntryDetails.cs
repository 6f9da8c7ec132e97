using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Represents details of a journal entry.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface IJournalEntryDetails
    {
        /// <summary>
        /// The result and the task id of the executed job.
        /// </summary>
        ITaskResult Result { get; }
        Guid TaskId { get; }
    }
}
