/*
 * Keeps cache entries in the ASP.NET runtime cache, while their content lives in a storage object
 * and each key is also registered with a cache controller. Insert and ResetExpiration convert the
 * expiration, turn the value into a storage-local one, re-insert it as not removable and register
 * the key again. Remove unregisters the key, drops it from the runtime cache and then deletes the
 * stored content. When the runtime cache expires an item, its callback unregisters the key and
 * deletes the content. Ranged reads copy the requested bytes into a new in-memory value tagged
 * with the item's mime type.
 */
namespace QuaveRen.Server.Runner.Caching
{
    using System;
    using System.IO;
    using System.Web;

    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Implementation;

    using CacheItemPriority = QuaveRen.Server.Caching.CacheItemPriority;

    internal sealed class LocalCache : ILocalCache
    {
        private readonly ILocalCacheStorage _cacheStorage;

        private readonly ICacheController _controller;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalCache"/> class.
        /// </summary>
        /// <param name="storage">The local cache storage.</param>
        /// <param name="controller">The cache controller.</param>
        /// <exception cref="System.ArgumentNullException">storage
        /// or
        /// controller</exception>
        public LocalCache(ILocalCacheStorage storage, ICacheController controller)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            _cacheStorage = storage;
            _controller = controller;

            _cacheStorage.Initialize();
        }

        /// <summary>
        /// Every instance uses the one runtime cache of the application domain, so keys are shared
        /// between instances.
        /// </summary>
        private static System.Web.Caching.Cache Instance
        {
            get
            {
                return HttpRuntime.Cache;
            }
        }

        /// <summary>
        /// Requests cache value.
        /// </summary>
        /// <param name="mimeType">The resource mime type.</param>
        public ICacheValue RequestCacheValue(string mimeType)
        {
            return _cacheStorage.RequestCacheValue(mimeType);
        }

        public void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            // Content stored for an earlier value under this key is deleted here, because the
            // removal callback ignores replacements made by Insert.
            var oldValue = Instance.Get(key) as ICacheValue;
            if (oldValue != null)
            {
                _cacheStorage.RemoveCacheValue(oldValue);
            }

            DateTime absoluteExpiration;
            TimeSpan slidingExpiration;
            Convert(expiration, out absoluteExpiration, out slidingExpiration);

            // A writable value becomes a read-only value over the same file; any other non-local
            // value is copied into a new file.
            ICacheValue newValue = _cacheStorage.EnsureLocalValue(value);
            // NotRemovable keeps the runtime cache from evicting the item under memory pressure,
            // so it leaves only by expiry or Remove; the requested priority goes only to the
            // controller.
            Instance.Insert(
                key,
               newValue,
               null,
               absoluteExpiration,
               slidingExpiration,
               System.Web.Caching.CacheItemPriority.NotRemovable,
               OnCacheItemRemoved);

            // The key is registered after the runtime insert, and again on every later insert of
            // the same key.
            Register(key, priority, expiration);
        }

        public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            var oldValue = Instance.Get(key) as ICacheValue;
            // A key that is missing or already expired is ignored, not reported.
            if (oldValue == null)
            {
                return;
            }

            DateTime absoluteExpiration;
            TimeSpan slidingExpiration;
            Convert(expiration, out absoluteExpiration, out slidingExpiration);

            // Re-inserting the existing value under the same key applies the new expiration. The
            // replacement raises the removal callback with reason Removed, not Expired, so the
            // stored content is kept.
            ICacheValue newValue = _cacheStorage.EnsureLocalValue(oldValue);
            Instance.Insert(
                  key,
                  newValue,
                  null,
                  absoluteExpiration,
                  slidingExpiration,
                  System.Web.Caching.CacheItemPriority.NotRemovable,
                  OnCacheItemRemoved);

            Register(key, priority, expiration);
        }

        public ICacheValue Get(string key, long startPosition, int length)
        {
            var value = Instance.Get(key) as ICacheValue;
            // Both a missing key and a value whose content cannot be read give null.
            if (value == null || value.Value == null)
            {
                return null;
            }

            var sourceStream = value.Value;
            if (sourceStream == null)
            {
                return null;
            }

            // The mime type falls back to application/octet-stream when the metadata is null or
            // yields no MimeType value.
            var mimeType = value.MetaData.IfNotNull(metaData => metaData.Get("MimeType")) ?? "application/octet-stream";
            // The result is a new value holding only the requested bytes, not the cached entry
            // itself.
            return new QuaveRen.Server.Implementation.CacheValueStream(mimeType, CopyStream(sourceStream, startPosition, length));
        }

        public ICacheValue Get(string key)
        {
            // Unlike the ranged Get, this returns the stored value itself without copying its
            // content.
            return Instance.Get(key) as ICacheValue;
        }

        public void Remove(string key)
        {
            var cacheValue = Instance.Get(key) as ICacheValue;
            if (cacheValue == null)
            {
                return;
            }

            // NOTE: The order is important. Due to the callbacks that must happen locally we must
            // unregister this and only then delete the physical resource
            Unregister(key);

            // Removing from the runtime cache raises the callback with reason Removed, which it
            // ignores, so the content is deleted on the next line instead.
            Instance.Remove(key);

            _cacheStorage.RemoveCacheValue(cacheValue);
        }

        private static void Convert(IExpiration expiration, out DateTime absoluteExpiration, out TimeSpan slidingExpiration)
        {
            if (expiration == null)
            {
                throw new ArgumentNullException("expiration");
            }

            // Only the concrete Expiration type is accepted; any other IExpiration throws
            // ArgumentException.
            var localExpiration = expiration as QuaveRen.Server.Implementation.Expiration;
            if (localExpiration == null)
            {
                throw new ArgumentException(
                    string.Format("The '{0}' expiration type not supported.", expiration.GetType().Name));
            }

            // convert the datetime to local time for it is used by the system cache
            absoluteExpiration = localExpiration.Absolute.ToLocalTime();
            slidingExpiration = localExpiration.Sliding;
        }

        /// <summary>
        /// Called by the runtime cache whenever an item leaves it. Only expiry is handled, because
        /// Remove and Insert delete stored content themselves and ResetExpiration must keep it.
        /// </summary>
        private void OnCacheItemRemoved(string key, object value, System.Web.Caching.CacheItemRemovedReason reason)
        {
            var data = value as ICacheValue;
            if (data == null)
            {
                return;
            }

            // Failures are traced, not rethrown, so nothing propagates back into the runtime
            // cache's removal.
            try
            {
                if (reason == System.Web.Caching.CacheItemRemovedReason.Expired)
                {
                    Unregister(key);
                    _cacheStorage.RemoveCacheValue(data);
                }
            }
            catch (Exception e)
            {
                DiagContext.Runner.TraceError("Failed to unregister expired item: " + e.StackTrace);
            }
        }

        /// <summary>
        /// The controller receives this instance along with the key, priority and expiration.
        /// </summary>
        private void Register(string key, CacheItemPriority priority, IExpiration expiration)
        {
            _controller.Register(key, priority, expiration, this);
        }

        private void Unregister(string key)
        {
            _controller.Unregister(key, this);
        }

        /// <summary>
        /// Copies given number of bytes starting at a specified position from one stream to another.
        /// </summary>
        private static byte[] CopyStream(Stream input, long startPosition, int bytes)
        {
            // Copies at most bytes bytes from startPosition in 1024-byte chunks and stops early at
            // end of input. For example, start 1000 and length 2500 on a 3000-byte stream reads
            // 1024, then 976, then gets 0 and returns 2000 bytes; a length of 0 returns an empty
            // array.
            using (var ms = new MemoryStream())
            {
                input.Seek(startPosition, SeekOrigin.Begin);
                var buffer = new byte[1024];
                int count;
                while (bytes > 0 && (count = input.Read(buffer, 0, Math.Min(buffer.Length, bytes))) > 0)
                {
                    ms.Write(buffer, 0, count);
                    bytes -= count;
                }

                ms.Position = 0L;
                return ms.ToArray();
            }
        }
    }
}
