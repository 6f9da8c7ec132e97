/*
 * Serializable cache policy pairing an item priority with a required expiration. The one-argument
 * constructor uses CacheItemPriority.Default.
 */
using System;

using QuaveRen.Server.Caching;
using QuaveRen.Server.Execution;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class TaskCachePolicy : ITaskCachePolicy
    {
        private readonly CacheItemPriority _priority;
        private readonly IExpiration _expiration;

        public TaskCachePolicy(IExpiration expiration)
            : this(CacheItemPriority.Default, expiration)
        {
        }

        /// <summary>
        /// Json.NET uses this constructor when deserializing, matching JSON properties to the
        /// parameters by name, so the null check also rejects JSON lacking an expiration.
        /// </summary>
        [JsonConstructor]
        public TaskCachePolicy(CacheItemPriority priority, IExpiration expiration)
        {
            if (expiration == null)
                throw new ArgumentNullException("expiration");

            _expiration = expiration;
            _priority = priority;
        }

        public CacheItemPriority Priority
        {
            get { return _priority; }
        }

        public IExpiration Expiration
        {
            get { return _expiration; }
        }
    }
}
