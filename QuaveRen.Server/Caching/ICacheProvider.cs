using System;

namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Provides caches.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface ICacheProvider
    {
        /// <summary>
        /// Looks up a cache.
        /// </summary>
        /// <param name="key">The unique key of the cache.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        /// <returns>
        /// A cache associated with the key.
        /// If a cache was previously associated with the key, this method returns that cache;
        /// Otherwise, this method creates a new cache and returns that cache.
        /// </returns>
        ICache Lookup(string key);
    }
}
