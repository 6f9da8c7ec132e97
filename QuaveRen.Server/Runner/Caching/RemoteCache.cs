/*
 * Reaches a cache kept by another service through channels created from the stored binding and
 * endpoint. Insert, ResetExpiration and Remove each open a channel, make one call and dispose of
 * it. A read that returns a value leaves its channel open and adds it to a list, and Dispose
 * closes every listed channel and clears the list. Expirations and priorities are converted to the
 * service's contract types before sending.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Runner;
using Expiration = QuaveRen.Server.Remoting.Runner.Expiration;

namespace QuaveRen.Server.Runner.Caching
{
    internal class RemoteCache : ICache, IDisposable
    {
        private readonly Binding _binding;

        private readonly EndpointAddress _endpoint;

        /// <summary>
        /// A writable key that will never exist in the remote cache storage.
        /// </summary>
        private readonly string _nonExistentKey;

        /// <summary>
        /// Channels behind values returned by Get; only Dispose releases them.
        /// </summary>
        private readonly List<IRunnerServiceChannel> _activeCaches;

        public RemoteCache(Binding binding, EndpointAddress endpoint, string nonExistentKey)
        {
            if (binding == null)
            {
                throw new ArgumentNullException("binding");
            }

            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            _binding = binding;
            _endpoint = endpoint;
            _nonExistentKey = nonExistentKey;
            _activeCaches = new List<IRunnerServiceChannel>();
        }

        public void Dispose()
        {
            foreach (var activeCache in _activeCaches)
            {
                activeCache.Dispose();
            }

            _activeCaches.Clear();
        }

        public void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value)
        {
            using (var channel = ServiceChannelFactory<IRunnerServiceChannel>.Create(_binding, _endpoint))
            {
                // The value's metadata and content stream go into the item exactly as given.
                channel.Insert(new CacheItem {
                    Expiration = ToDataContract(expiration),
                    Key = key,
                    Priority = ToDataContract(priority),
                    MetaData = value.MetaData,
                    Value = value.Value
                });
            }
        }

        public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration)
        {
            using (var channel = ServiceChannelFactory<IRunnerServiceChannel>.Create(_binding, _endpoint))
            {
                channel.ResetExpiration(new CacheItemExpiration { Key = key, Priority = ToDataContract(priority), Expiration = ToDataContract(expiration) });
            }
        }

        public ICacheValue Get(string key, long startPosition, int length)
        {
            return GetCacheValue(key, startPosition, length);
        }

        public ICacheValue Get(string key)
        {
            return GetCacheValue(key);
        }

        /// <summary>
        /// The unranged Get sends a start of 0 and a length of 0.
        /// </summary>
        private ICacheValue GetCacheValue(string key, long startPosition = 0L, int length = 0)
        {
            // The configured non-existent key is answered with null without contacting the
            // service.
            if (key.Equals(_nonExistentKey))
            {
                return null;
            }

            // The channel is disposed on each miss below but kept when a value is returned.
            var activeCache = ServiceChannelFactory<IRunnerServiceChannel>.Create(_binding, _endpoint);
            CacheValue cacheValue;
            try
            {
                cacheValue = activeCache.Get(new CacheKey { Value = key, StartPosition = startPosition, Length = length });
            }
            catch (EndpointNotFoundException e)
            {
                // Only EndpointNotFoundException becomes a miss with a warning; other exceptions
                // from the call propagate.
                DiagContext.Runner.TraceWarning("Remote cache is not accessible. Error message: " + e.Message);
                activeCache.Dispose();
                return null;
            }

            // An incomplete answer counts as a miss: a null value, metadata or stream,
            // Stream.Null, or a seekable stream of length 0. A stream that cannot seek is accepted
            // without a length check.
            if (cacheValue == null || cacheValue.MetaData == null || cacheValue.Value == null ||
                ReferenceEquals(Stream.Null, cacheValue.Value) || (cacheValue.Value.CanSeek && cacheValue.Value.Length == 0))
            {
                activeCache.Dispose();
                return null;
            }

            _activeCaches.Add(activeCache);
            return new RemoteCacheValue(cacheValue.MetaData, cacheValue.Value);
        }

        public void Remove(string key)
        {
            using (var channel = ServiceChannelFactory<IRunnerServiceChannel>.Create(_binding, _endpoint))
            {
                channel.Remove(new CacheKey { Value = key });
            }
        }

        /// <summary>
        /// Only the concrete Expiration type converts. An absolute time takes precedence when both
        /// are set, and one with neither, like any other type, throws ArgumentException.
        /// </summary>
        private static Expiration ToDataContract(IExpiration expiration)
        {
            if (expiration is QuaveRen.Server.Implementation.Expiration)
            {
                var localExpiration = expiration as QuaveRen.Server.Implementation.Expiration;
                if (localExpiration.Absolute != QuaveRen.Server.Implementation.Expiration.NoAbsoluteExpiration)
                {
                    return new AbsoluteExpiration { Value = localExpiration.Absolute };
                }

                if (localExpiration.Sliding != QuaveRen.Server.Implementation.Expiration.NoSlidingExpiration)
                {
                    return new SlidingExpiration { Value = localExpiration.Sliding };
                }
            }

            throw new ArgumentException("expiration must have sliding or absolute expiration");
        }

        /// <summary>
        /// Returns the priority unchanged, since both sides use the same enum type.
        /// </summary>
        private static Server.Caching.CacheItemPriority ToDataContract(Server.Caching.CacheItemPriority priority)
        {
            return priority;
        }
    }
}
