/*
 * Lists six transaction states numbered 0 through 5, plus aliases that share them. Completed and
 * Compensated both equal Commited, and Removed and Completing both equal StopRequested.
 */
namespace QuaveRen.Server.Journal
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    public enum TransactionStatus
    {
        Pending, 
        Executing, 
        Cancelled, 
        Commited, 
        Aborted,
        StopRequested,
        Active = Pending,
        Scheduled = Pending,
        Started = Executing,
        Running = Executing,
        Removed = StopRequested,
        Completing = StopRequested,
        Committed = Commited,
        Completed = Commited,
        Compensated = Commited
    }
}
