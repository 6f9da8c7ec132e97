namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// The result a task reports when it completes or fails.
    /// </summary>
    public interface ITaskResult
    {
    }
}
