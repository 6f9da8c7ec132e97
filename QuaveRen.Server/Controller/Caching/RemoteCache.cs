/*
 * Describes an agent's cache. CacheController.Lookup returns it, and Register and Unregister take
 * it back but use only its Id.
 */
using System;
using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Controller.Caching
{
#pragma warning disable 436
    internal class RemoteCache : ICache
    {
        #region Properties

        /// <summary>
        /// Registry id of the agent, which must be registered for Register and Unregister to accept
        /// this object.
        /// </summary>
        public Guid Id { get; set; }

        public string Metadata { get; set; }

        /// <summary>
        /// Set by Lookup's fallback to a key that no consumable agent held; left null on a direct
        /// hit.
        /// </summary>
        public string NonExistentKey { get; set; }

        #endregion

        #region ICache

        public void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value)
        {
            throw new NotImplementedException();
        }

        public void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration)
        {
            throw new NotImplementedException();
        }

        public ICacheValue Get(string key, long startPosition, int length)
        {
            throw new NotImplementedException();
        }

        public ICacheValue Get(string key)
        {
            throw new NotImplementedException();
        }

        public void Remove(string key)
        {
            throw new NotImplementedException();
        }
        #endregion 
   }
#pragma warning restore 436
}
