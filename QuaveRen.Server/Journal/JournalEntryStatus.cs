using System.Runtime.Serialization;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Represents status of a journal entry.
    /// </summary>
    /// <remarks><threadsafety>All members are safe for concurrent access.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public enum JournalEntryStatus
    {
        /// <summary>Indicates queued state.</summary>
        [EnumMember] Queued,
        /// <summary>Indicates executing state.</summary>
        [EnumMember] Executing,
        /// <summary>Indicates accomplished state.</summary>
        [EnumMember] Accomplished,
        /// <summary>Indicates cancelled state.</summary>
        [EnumMember] Cancelled,
        /// <summary>Indicates failed state.</summary>
        [EnumMember] Failed,
        /// <summary>Indicates unavailable state.</summary>
        [EnumMember] Unavailable,
        Completed = Accomplished,
        Ready = Accomplished,
        Error = Failed,
        None = Queued,
        InProgress = Executing,
        Canceling = Cancelled,
        Waiting = Queued,
        Committed = Accomplished,
        Succeeded = Accomplished,
        AbortedCancelled = Cancelled,
        AbortedFailed = Failed,
        Rejected = Failed,
        Pending = Queued,
        Running = Executing,
        // The model wizard's names: a request waiting in the queue is Submitted; one that has
        // left it, done, no longer exists there.
        Submitted = Queued,
        DoesNotExist = Accomplished
    }
}
