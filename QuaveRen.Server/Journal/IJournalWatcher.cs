using System;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Provide status notification for journal entries.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface IJournalWatcher
    {
        /// <summary>
        /// Watches status changes for the specified job request.
        /// </summary>
        /// <param name="jobRequestId">The specified job request ID.</param>
        /// <param name="action">The watcher which is watching the changes.</param>
        /// <returns>The cookie which can be used to stop watching.</returns>
        IDisposable WatchJournalEntryStatus(Guid jobRequestId, Action<JournalEntryStatus> action);
    }
}
