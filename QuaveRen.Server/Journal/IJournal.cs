namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Provides storage for queued jobs.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface IJournal
    {
        /// <summary>
        /// Read access to journal entries goes only through a query object.
        /// </summary>
        TResult Select<TResult>(IQuery<IJournalEntry, TResult> query);
    }
}
