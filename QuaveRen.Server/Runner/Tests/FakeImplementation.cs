/*
 * In-memory test doubles for the cache and its controller. MockCache keeps values in a dictionary
 * and ignores priority and expiration. MockCacheController records registered keys, each mapped to
 * Settings.AgentId.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Runner.Resources;
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Runner.Tests {
    internal class MockCache : ICache {
        private readonly Dictionary<string, ICacheValue> _store = new Dictionary<string, ICacheValue>();

        public void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value) {
            // Dictionary.Add throws ArgumentException when the key already exists, so inserting a
            // key twice fails instead of replacing the value.
            _store.Add(key, value);
        }

        public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration) {
        }

        public ICacheValue Get(string key, long startPosition, int length) {
            // Ranged reads are not supported; only the whole-value Get works.
            throw new NotSupportedException();
        }

        public ICacheValue Get(string key) {
            // A missing key throws KeyNotFoundException instead of returning null.
            return _store[key];
        }

        public void Remove(string key) {
            _store.Remove(key);
        }
    }

    internal class MockCacheController : ICacheController {
        private readonly Dictionary<string, Guid> _mockCache = new Dictionary<string, Guid>();

        public void Register(string key, CacheItemPriority priority, IExpiration expiration, ICache cache) {
            // Only the first registration of a key is kept; repeats are ignored.
            if (!_mockCache.ContainsKey(key))
                _mockCache.Add(key, Settings.AgentId);
        }

        public void Unregister(string key, ICache cache) {
            _mockCache.Remove(key);
        }
    }
}
