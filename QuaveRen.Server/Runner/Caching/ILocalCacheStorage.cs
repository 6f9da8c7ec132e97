/*
 * Extends the cache value provider with setup, removal and local-copy operations on cache values,
 * so one object both hands out values and manages them.
 */
using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Runner.Caching
{
    internal interface ILocalCacheStorage : ILocalCacheValueProvider
    {
        void Initialize();
        void RemoveCacheValue(ICacheValue cacheValue);
        ICacheValue EnsureLocalValue(ICacheValue value);
    }
}
