using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Represents cache policy of a task.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface ITaskCachePolicy
    {
        /// <summary>
        /// Priority and expiration are passed on when the task result is cached.
        /// </summary>
        CacheItemPriority Priority { get; }
        IExpiration Expiration { get; }
    }
}
