/*
 * Describes a cache held by a remote agent: it carries the agent's Id and Metadata plus, on a
 * lookup miss, the requested key, and serves only as a handle passed to and from CacheController.
 */
using System;
using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Controller.Caching
{
    internal class RemoteCache : ICache
    {
        public Guid Id { get; set; }
        public string Metadata { get; set; }

        // this key points to nonexistent value in cache 
        public string NonExistentKey { get; set; }

        /// <summary>
        /// Every cache operation throws NotSupportedException.
        /// </summary>
        public void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value)
        {
            throw new NotSupportedException();
        }

        public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration)
        {
            throw new NotSupportedException();
        }

        public ICacheValue Get(string key)
        {
            throw new NotSupportedException();
        }

        public void Remove(string key)
        {
            throw new NotSupportedException();
        }
    }
}
