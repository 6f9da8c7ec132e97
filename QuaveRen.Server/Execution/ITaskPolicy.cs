namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Represents task policy.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface ITaskPolicy
    {
        /// <summary>
        /// The cache and distribution settings applied to a task's output.
        /// </summary>
        ITaskCachePolicy CachePolicy { get; }
        ITaskDistribution TaskDistribution { get; }
    }
}
