/*
 * Keeps an index of which agent holds which cache key, stored as Data.Cache rows, and answers
 * lookups with a RemoteCache that names an agent rather than holding values. Register and
 * Unregister maintain one row per (agent, key) pair. Lookup prefers a consumable agent that
 * already holds the key and otherwise hands out any consumable agent marked with the missing key.
 * An agent's rows are dropped whenever the registry reports it removed, shut down or ready, and
 * expired rows are purged once at construction.
 */
using System;
using System.Linq;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Controller.Caching
{
    internal class CacheController : ICacheController, ICacheProvider
    {
        private readonly IAgentRegistry _registry;
        private readonly IDataSource _cacheSource;

        public CacheController(IAgentRegistry registry, IDataSource cacheSource)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }
            if (cacheSource == null)
            {
                throw new ArgumentNullException("cacheSource");
            }

            _registry = registry;
            _cacheSource = cacheSource;

            // Ready also wipes the agent's rows, so an agent that becomes ready starts with no
            // indexed keys.
            _registry.Removed += OnAgentOff;
            _registry.ShuttedDown += OnAgentOff;
            _registry.Ready += OnAgentOff;

            // Expired rows are removed only here; Lookup never checks ExpirationTime, so later
            // expired rows stay until an agent event or Unregister deletes them.
            _cacheSource.Delete<Data.Cache>(cache => cache.ExpirationTime < DateTime.UtcNow);
        }

        public ICache Lookup(string key)
        {
            // Collects the ids of every agent indexed as holding this key; several agents may hold
            // the same key.
            var cacheIds = _cacheSource.Query(caches => caches
                                                            .Where(x => x.Key == key)
                                                            .Select(x => x.AgentId)
                                                            .ToArray());
            if (cacheIds.Length > 0)
            {
                // Among those agents, takes the first registration that is consumable; indexed
                // agents that are not consumable are ignored.
                var agentRegistrationWithCache = _registry.Query(registrations => registrations
                                                                                        .Where(x => x.IsConsumable &&
                                                                                                    cacheIds.Contains(x.Id))
                                                                                        .FirstOrDefault());
                if (agentRegistrationWithCache != null)
                {
                    // A hit leaves NonExistentKey null, unlike the fallback below.
                    return new RemoteCache
                           {
                               Id = agentRegistrationWithCache.Id,
                               Metadata = agentRegistrationWithCache.Metadata
                           };
                }
            }
            // Fallback: the first consumable agent, with NonExistentKey set to the requested key
            // to mark that the agent does not hold it; null when no agent is consumable.
            return _registry.Query(registrations => registrations
                                                        .Where(x => x.IsConsumable)
                                                        .Select(x => new RemoteCache
                                                                     {
                                                                         Id = x.Id,
                                                                         Metadata = x.Metadata,
                                                                         NonExistentKey = key
                                                                     })
                                                        .FirstOrDefault());
        }

        public void Register(string key, CacheItemPriority priority, IExpiration expiration, ICache cache)
        {
            var cacheId = GetCacheId(cache);
            // The cast accepts only Expiration instances; any other IExpiration implementation
            // throws InvalidCastException. Only the absolute time is stored.
            var absoluteExpiration = ((Expiration) expiration).Absolute;
            // Upsert keyed on the (agent, key) pair: an existing row gets the new priority and
            // expiration, otherwise a row is inserted, so repeated registrations of the same pair
            // update rather than add rows.
            _cacheSource.Chain(source =>
            {
                if (source.Query(caches => caches.Any(x => x.AgentId == cacheId && x.Key == key)))
                {
                    source.Update<Data.Cache>(x => x.AgentId == cacheId && x.Key == key,
                                              x =>
                                              {
                                                  x.CachePriority = priority;
                                                  x.ExpirationTime = absoluteExpiration;
                                              });
                }
                else
                {
                    source.Insert(new Data.Cache
                                  {
                                      AgentId = cacheId,
                                      Key = key,
                                      CachePriority = priority,
                                      ExpirationTime = absoluteExpiration
                                  });
                }
            });
        }

        public void Unregister(string key, ICache cache)
        {
            var cacheId = GetCacheId(cache);
            // Deletes only this agent's row for the key; other agents holding the same key keep
            // theirs. Throws as Register does when the cache is not a registered RemoteCache.
            _cacheSource.Delete<Data.Cache>(entity => entity.Key == key && entity.AgentId == cacheId);
        }

        /// <summary>
        /// Accepts only a RemoteCache whose Id matches some registration, consumable or not, and
        /// returns that Id; otherwise throws ArgumentException or AgentIsNotRegisteredException.
        /// </summary>
        private Guid GetCacheId(ICache cache)
        {
            var remoteCache = cache as RemoteCache;
            if (remoteCache == null)
            {
                throw new ArgumentException("Only RemoteCache is supported");
            }
            var count = _registry.Query(agents => agents.Where(agent => agent.Id == remoteCache.Id)).Count();
            if (count == 0)
            {
                throw new AgentIsNotRegisteredException();
            }
            return remoteCache.Id;
        }

        /// <summary>
        /// Shared handler for the Removed, ShuttedDown and Ready events; deletes every cache row of
        /// that agent.
        /// </summary>
        private void OnAgentOff(AgentRegistration agentRegistration)
        {
            _cacheSource.Delete<Data.Cache>(entity => entity.AgentId == agentRegistration.Id);
        }
    }
}
