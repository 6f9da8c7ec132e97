using System;

namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Represents the cache manager to opetate with cache.
    /// </summary>
    public static class CacheManager
    {
        /// <summary>
        /// The cache key to access cache in the application domain.
        /// </summary>
        private const string CacheKey = "{7123650D-6A69-4E85-9A09-7A6EA81DAC4B}";

        /// <summary>
        /// The key to access the cache directory in the application domain.
        /// </summary>
        private const string CacheDirectoryKey = "{7123650D-6A69-4E85-9A09-7A6EA81DAC4C}";

        /// <summary>
        /// Registers cache for the application domain.
        /// </summary>
        /// <param name="appDomain">The application domain to register cache.</param>
        /// <param name="cache">The cache to register.</param>
        public static void RegisterCache(AppDomain appDomain, ICache cache)
        {
            // The cache is stored in the target domain's data slots, so each AppDomain has its own
            // registration and a later call replaces it.
            appDomain.SetData(CacheKey, cache);
        }

        /// <summary>
        /// Registers cache directory for the application domain.
        /// </summary>
        /// <param name="appDomain">The application domain to register cache.</param>
        /// <param name="cacheDirectory">The cache directory to register.</param>
        public static void RegisterCacheDirectory(AppDomain appDomain, string cacheDirectory)
        {
            // The directory uses its own key, separate from the cache, so the two are registered
            // independently.
            appDomain.SetData(CacheDirectoryKey, cacheDirectory);
        }

        /// <summary>
        /// Gets the registered cache.
        /// </summary>
        /// <returns>An instance of <see cref="ICache"/>.</returns>
        public static ICache GetCache()
        {
            // Reads the current domain only; the result is null when nothing is registered or when
            // the stored object is not an ICache.
            return AppDomain.CurrentDomain.GetData(CacheKey) as ICache;
        }

        /// <summary>
        /// Gets the registered cache directory.
        /// </summary>
        /// <returns>The cache directory.</returns>
        public static string GetCacheDirectory()
        {
            // Returns null when no directory has been registered for this domain.
            return AppDomain.CurrentDomain.GetData(CacheDirectoryKey) as string;
        }
    }
}
