using System;

namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Controls the cache content.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface ICacheController
    {
        /// <summary>
        /// Registers the specified key in the specified cache.
        /// </summary>
        /// <param name="key">The key to register.</param>
        /// <param name="expiration">The expiration policy of the key.</param>
        /// <param name="cache">The cache to register to. <see cref="ICache"/></param>
        void Register(String key, CacheItemPriority priority, IExpiration expiration, ICache cache);

        /// <summary>
        /// Unregisters the specified key from the specified cache.
        /// </summary>
        /// <param name="key">The key to unregister.</param>
        /// <param name="cache">The cache to unregister from. <see cref="ICache"/></param>
        void Unregister(String key, ICache cache);
    }
}
