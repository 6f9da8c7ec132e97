/*
 * Job priorities, Low 0 to Immediate 3, and job lifecycle statuses, Queued 0 to AbortedFailed 7,
 * both stored as bytes.
 */
namespace QuaveRen.Server.Controller.Data
{
    public enum JobEntryPriority : byte
    {
        Low,
        Normal,
        High,
        Immediate
    }

    internal enum JobEntryStatus : byte
    {
        Queued,
        Started,
        Executing,
        Cancelled,
        Overriden,
        Committed,
        AbortedCancelled,
        AbortedFailed,
    }
}
