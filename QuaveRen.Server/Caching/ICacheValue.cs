using System.Collections.Generic;

namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Represents a cache value which contains the content and its MetaData.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface ICacheValue
    {
        /// <summary>
        /// Gets a readonly stream which represents the entire content.
        /// </summary>
        System.IO.Stream Value { get; }

        /// <summary>
        /// Gets a description list about the content.
        /// </summary>
        IDictionary<string, string> MetaData { get; }
    }
}
