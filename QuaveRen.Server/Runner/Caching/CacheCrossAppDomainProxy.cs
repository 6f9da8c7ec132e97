/*
 * Wraps a local cache so callers in another application domain can use it, passing inserts,
 * expiration resets, removals and value requests straight to the wrapped cache. Reads try the
 * local cache first. On a miss, the provider is asked for another cache holding the key, and a
 * value found there is inserted into the local cache with a one-hour absolute expiration before
 * being read back locally. When no other cache or no value is found, the local cache is read once
 * more and its answer is returned.
 */
namespace QuaveRen.Server.Runner.Caching
{
    using System;

    using QuaveRen.Server.Caching;

    /// <summary>
    /// Deriving from MarshalByRefObject means callers in another application domain get a proxy to
    /// this instance rather than a serialized copy.
    /// </summary>
    internal class CacheCrossAppDomainProxy : MarshalByRefObject, ILocalCache
    {
        /// <summary>
        /// Source of other caches to consult when the local cache misses.
        /// </summary>
        private readonly ICacheProvider _provider;

        private readonly ILocalCache _cache;

        public CacheCrossAppDomainProxy(ICacheProvider provider, ILocalCache cache)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }

            _provider = provider;
            _cache = cache;
        }

        public ICacheValue RequestCacheValue(string mimeType)
        {
            return _cache.RequestCacheValue(mimeType);
        }

        public void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value)
        {
            _cache.Insert(key, priority, expiration, value);
        }

        public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration)
        {
            _cache.ResetExpiration(key, priority, expiration);
        }

        /// <summary>
        /// The ranged read follows the same path as the unranged Get below, with startPosition and
        /// length passed to every read.
        /// </summary>
        public ICacheValue Get(string key, long startPosition, int length)
        {
            var result = _cache.Get(key, startPosition, length);
            if (result != null)
            {
                return result;
            }

            // Only reached on a local miss.
            var foreignCache = _provider.Lookup(key);
            if (foreignCache == null)
            {
                // With no other cache for the key, a second local read decides the result, which
                // may be null.
                return _cache.Get(key, startPosition, length);
            }

            result = foreignCache.Get(key, startPosition, length);
            if (result == null)
            {
                return _cache.Get(key, startPosition, length);
            }

            // The value from the other cache is stored under the same key with default priority,
            // expiring one hour from now in UTC and with no sliding expiration.
            _cache.Insert(
                key,
                CacheItemPriority.Default,
                new QuaveRen.Server.Implementation.Expiration(DateTime.UtcNow.AddHours(1), null),
                result);

            // The caller receives the locally stored copy rather than the value returned by the
            // other cache.
            return _cache.Get(key, startPosition, length);
        }

        public ICacheValue Get(string key)
        {
            var result = _cache.Get(key);
            if (result != null)
            {
                return result;
            }

            // Same fallback as the ranged Get: consult another cache only when the local one has
            // nothing.
            var foreignCache = _provider.Lookup(key);
            if (foreignCache == null)
            {
                return _cache.Get(key);
            }

            result = foreignCache.Get(key);
            if (result == null)
            {
                return _cache.Get(key);
            }

            // Later reads of this key then hit the local cache until the hour is up.
            _cache.Insert(
                key,
                CacheItemPriority.Default,
                new QuaveRen.Server.Implementation.Expiration(DateTime.UtcNow.AddHours(1), null),
                result);

            return _cache.Get(key);
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }
}
