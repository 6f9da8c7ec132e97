namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// One way of delivering the output of a task.
    /// </summary>
    public interface ITaskDistributiveMethod
    {
    }
}
