/*
 * Hands out writable streams for new cache entries and finalizes those entries when disposed.
 * Create reserves a local cache value for the mime type, inserts it under the id with a temporary
 * expiration and records its stream. Dispose then applies the priority and expiration given to the
 * constructor to every recorded entry and closes its stream, so it must be called once the writes
 * are done.
 */
namespace QuaveRen.Server.Runner.Caching
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Implementation;

    internal class CacheStreamProvider : ICacheStreamProvider
    {
        /// <summary>
        /// Used only between Create and Dispose: one hour sliding, no absolute limit.
        /// </summary>
        private static readonly IExpiration InitialExpiration =
            new QuaveRen.Server.Implementation.Expiration(absolute: null, sliding: TimeSpan.FromHours(1));

        private readonly ILocalCache _cache;
        private readonly IExpiration _expiration;
        private readonly CacheItemPriority _priority;
        /// <summary>
        /// Every stream handed out, paired with its id, so Dispose can finish each entry.
        /// </summary>
        private readonly List<KeyValuePair<string, Stream>> _streams = new List<KeyValuePair<string, Stream>>();

        public CacheStreamProvider(ILocalCache cache, IExpiration expiration, CacheItemPriority priority)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }

            if (expiration == null)
            {
                throw new ArgumentNullException("expiration");
            }

            _cache = cache;
            _expiration = expiration;
            _priority = priority;
        }

        public Stream Create(string id, string mimeType)
        {
            var localCacheValue = _cache.RequestCacheValue(mimeType);
            // The entry is inserted before any bytes are written, so it exists under id while its
            // content is still being produced.
            _cache.Insert(id, _priority, InitialExpiration, localCacheValue);

            var stream = localCacheValue.Value;
            _streams.Add(new KeyValuePair<string, Stream>(id, stream));

            return stream;
        }

        public void Dispose()
        {
            // Entries are finished in the order they were created.
            foreach (var kvp in _streams)
            {
                _cache.ResetExpiration(kvp.Key, _priority, _expiration);

                kvp.Value.Close();
            }
        }
    }
}
