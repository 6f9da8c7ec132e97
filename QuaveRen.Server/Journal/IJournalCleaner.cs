namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Cleans the journal.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface IJournalCleaner
    {
        /// <summary>
        /// Cleaning the journal.
        /// </summary>
        void Clean();
    }
}
