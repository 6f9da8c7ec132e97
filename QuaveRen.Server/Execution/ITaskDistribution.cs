namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Represents distribution of a task.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface ITaskDistribution
    {
        /// <summary>
        /// This member is settable even though the other task interfaces are read-only.
        /// </summary>
        ITaskDistributiveMethod[] Methods { get; set; }
    }
}
