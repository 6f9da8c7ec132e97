using System;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Represents a journal entry.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface IJournalEntry
    {
        /// <summary>
        /// Id and AccessionCode identify the entry; Status tracks its state.
        /// </summary>
        Guid Id { get; }
        string AccessionCode { get; }
        JournalEntryStatus Status { get; }
        DateTime ScheduledTime { get; }
        IJournalEntryDetails Details { get; }
    }
}
