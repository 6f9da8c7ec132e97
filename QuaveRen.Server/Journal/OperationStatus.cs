/*
 * Lists eight operation states numbered 0 through 7, then aliases that share those numbers.
 * Stopped equals Failed and Compensated equals Cancelled, so each pair can't be told apart once
 * stored.
 */
namespace QuaveRen.Server.Journal
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    public enum OperationStatus
    {
        Pending, 
        Executing, 
        Accepted, 
        Aborted, 
        Accomplished, 
        Cancelled, 
        Failed,
        StopRequested,
        Scheduled = Pending,
        Running = Executing,
        Completed = Accepted,
        Error = Aborted,
        Finished = Accomplished,
        Committed = Accomplished,
        Compensated = Cancelled,
        Stopped = Failed
    }
}
