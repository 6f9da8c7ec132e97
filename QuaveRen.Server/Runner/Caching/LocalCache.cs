/*
 * Keeps rendered values in the process-wide ASP.NET cache under string keys. The storage object
 * owns the value data, and the controller is told about each key with its priority and expiration.
 * Insert and ResetExpiration put a value into the cache and then register the key. Remove and the
 * expiry callback do the reverse: they unregister the key and release the value from storage.
 * Entries are marked NotRemovable, so they leave the cache only by expiring or by an explicit
 * remove.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using CacheItemPriority = QuaveRen.Server.Caching.CacheItemPriority;

namespace QuaveRen.Server.Runner.Caching
{
	internal sealed class LocalCache : ILocalCache
	{
		private readonly ILocalCacheStorage _cacheStorage;
		private readonly ICacheController _controller;

		public LocalCache(ILocalCacheStorage storage, ICacheController controller)
		{
			if (storage == null)
			{
				throw new ArgumentNullException(nameof(storage));
			}
			if (controller == null)
			{
				throw new ArgumentNullException(nameof(controller));
			}

			_cacheStorage = storage;
			_controller = controller;
			// Storage is initialized once, here, before any value is requested or stored through
			// this instance.
			_cacheStorage.Initialize();
		}

		/// <summary>
		/// HttpRuntime.Cache is shared by the whole application domain, so every LocalCache
		/// instance reads and writes the same entries.
		/// </summary>
		private static Cache Instance
		{
			get { return HttpRuntime.Cache; }
		}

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
			// A value already stored under the key is released from storage first, so its data is
			// not kept after the replacement.
			var oldCacheValue = Instance.Get(key) as ICacheValue;
			if (oldCacheValue != null)
			{
				_cacheStorage.RemoveCacheValue(oldCacheValue);
				// Mono's cache breaks its own bookkeeping when a present key is inserted again.
				Instance.Remove(key);
			}

			DateTime absoluteExpration;
			TimeSpan slidingExpiration;
			Convert(expiration, out absoluteExpration, out slidingExpiration);

			// The value put into the cache is the storage's local form of the caller's value, not
			// necessarily the caller's object.
			var localCacheValue =  _cacheStorage.EnsureLocalValue(value);

			// NotRemovable keeps the cache from evicting under memory pressure, which would skip
			// the storage and controller cleanup done in Remove and in the Expired branch of
			// OnCacheItemRemoved.
			Instance.Insert(
					key: key,
					value: localCacheValue,
					dependencies: null,
					absoluteExpiration: absoluteExpration,
					slidingExpiration: slidingExpiration,
					priority: System.Web.Caching.CacheItemPriority.NotRemovable,
					onRemoveCallback: OnCacheItemRemoved);

			// Registration happens only after the item is in the cache, so the controller never
			// tracks a key that has no entry.
			Register(key, priority, expiration);
		}

		public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration)
		{
			if (string.IsNullOrEmpty(key))
			{
				throw new ArgumentNullException("key");
			}
			var cacheValue = Instance.Get(key) as ICacheValue;
			if (cacheValue == null)
			{
				// A missing key is a no-op; ResetExpiration does not create entries.
				return;
			}

			DateTime absoluteExpration;
			TimeSpan slidingExpiration;
			Convert(expiration, out absoluteExpration, out slidingExpiration);
            // The local value is taken before Remove. Remove fires OnCacheItemRemoved with reason
            // Removed, which that callback ignores, so storage keeps the value that is inserted
            // again below.
            var localCacheValue = _cacheStorage.EnsureLocalValue(cacheValue);
            Instance.Remove(key);

            Instance.Insert(
					key: key,
					value: localCacheValue,
					dependencies: null,
					absoluteExpiration: absoluteExpration,
					slidingExpiration: slidingExpiration,
					priority: System.Web.Caching.CacheItemPriority.NotRemovable,
					onRemoveCallback: OnCacheItemRemoved);

			Register(key, priority, expiration);
		}

		public ICacheValue Get(string key, long startPosition, int length)
		{
			Diagnostics.DiagContext.Runner.TraceInformation("Try Get the cache with key= " + key + " (LocalCache)");
			// Both an absent key and an entry without a stream give null.
			var cacheValue = Instance.Get(key) as ICacheValue;
			if (cacheValue == null || cacheValue.Value == null)
			{
				return null;
			}
		    var stream = cacheValue.Value;
            if (stream == null)
            {
                return null;
            }
            Diagnostics.DiagContext.Runner.TraceInformation("the cache with key= " + key + " is getted(LocalCache)");
			// The requested range is copied into a new byte buffer, and the MIME type falls back
			// to application/octet-stream when the metadata has no MimeType.
			return new Implementation.CacheValueStream(
				cacheValue.MetaData.IfNotNull(a => a.Get("MimeType")) ?? "application/octet-stream",
				CopyStream(stream, startPosition, length)
				);
		}

        public ICacheValue Get(string key)
		{
			Diagnostics.DiagContext.Runner.TraceInformation("Try Get the cache with key= " + key + " (LocalCache)");
			// The stored value itself is returned, with no range copy.
			return Instance.Get(key) as ICacheValue;
		}

		public void Remove(string key)
		{
			var cacheValue = Instance.Get(key) as ICacheValue;
			if (cacheValue == null)
			{
				return;
			}

			// The controller drops the key before the entry and its stored data go away.
			Unregister(key);

			Instance.Remove(key);
			_cacheStorage.RemoveCacheValue(cacheValue);
		}

		private static void Convert(IExpiration expiration, out DateTime absoluteExpiration, out TimeSpan slidingExpiration)
		{
			if (expiration == null)
			{
				throw new ArgumentNullException("expiration");
			}
            
			// Only the concrete Expiration type can be turned into cache settings; any other
			// IExpiration throws ArgumentException.
			var exp = expiration as Expiration;
			if (exp == null)
			{
				throw new ArgumentException(string.Format("The '{0}' expiration type not supported.", expiration.GetType().Name));
			}

			// Absolute is converted to local time before it is handed to Cache.Insert.
			absoluteExpiration = exp.Absolute.ToLocalTime();
			slidingExpiration = exp.Sliding;
		}

		private void OnCacheItemRemoved(string key, object value, CacheItemRemovedReason reason)
		{
			var cacheValue = value as ICacheValue;
			if (cacheValue == null)
			{
				return;
			}

			try
			{
				// Only expiry is handled here; removals done by Insert, ResetExpiration and Remove
				// report another reason and already clean up themselves.
				if (reason == CacheItemRemovedReason.Expired)
				{
					Unregister(key);
					_cacheStorage.RemoveCacheValue(cacheValue);
				}
			}
			catch (Exception e)
			{
				// Failures are logged rather than thrown, because this runs as a cache callback
				// and not inside a caller's call.
				DiagContext.Runner.TraceError("Failed to unregister expired item: " + e.StackTrace);
			}
		}

		private void Register(string key, CacheItemPriority priority, IExpiration expiration)
		{
			_controller.Register(key, priority, expiration, this);
		}

		private void Unregister(string key)
		{
			_controller.Unregister(key, this);
		}

		/// <summary>
		/// Seeks to startPosition and reads in 1 KB chunks until `bytes` have been copied or the
		/// stream ends. For example, start 100 and length 2500 reads 1024, 1024 and 452 bytes; if
		/// the stream ends sooner, fewer bytes come back.
		/// </summary>
		private static byte[] CopyStream(Stream input, long startPosition, int bytes)
		{
			using (var output = new MemoryStream())
			{
				input.Seek(startPosition, SeekOrigin.Begin);
				byte[] buffer = new byte[1024];
				int read;
				while (bytes > 0 && (read = input.Read(buffer, 0, Math.Min(buffer.Length, bytes))) > 0)
				{
					output.Write(buffer, 0, read);
					bytes = bytes - read;
				}
				output.Position = 0;
				return output.ToArray();
			}
		}
    }
}
