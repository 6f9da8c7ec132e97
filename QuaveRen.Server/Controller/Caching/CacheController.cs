/*
 * Tracks which remote agent holds which cache key, as Cache rows in an IDataSource, and uses the
 * agent registry to check and pick agents. Register upserts one row per agent and key, and
 * Unregister deletes that row. Lookup maps a key to a consumable agent that holds it, or else to
 * any consumable agent marked with NonExistentKey. When an agent is removed, shut down or becomes
 * ready, all of its rows are dropped and the same keys are evicted from the local HttpRuntime
 * cache.
 */
using System;
using System.Linq;
using System.Web;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Controller.Caching
{
    internal class CacheController : ICacheController, ICacheProvider
    {
        #region Constructor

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

            // All three events clear the agent's entries, so an agent that becomes ready starts
            // with none.
            _registry.Removed += OnAgentOff;
            _registry.ShuttedDown += OnAgentOff;
            _registry.Ready += OnAgentOff;

            // Rows already past their UTC ExpirationTime are purged once, at construction; Lookup
            // itself does not check expiration.
            _cacheSource.Delete<Cache>(cache => cache.ExpirationTime < DateTime.UtcNow);
        }

        #endregion

        #region ICacheProvider

        public ICache Lookup(string key)
        {
            DiagContext.Controller.TraceVerbose("Lookup cache key " + key);

            // Several agents may hold the same key, so the ids of all holders are collected.
            var cacheIds = _cacheSource.Query<Cache, Guid[]>(
                    caches => caches.Where(x => x.Key == key).Select(x => x.AgentId).ToArray());

            if (cacheIds.Length > 0)
            {
                // Only consumable holders qualify, and the first in the registry's query order
                // wins: for holders A (not consumable) and B (consumable), B is returned.
                var reg = _registry.Query(
                    registrations => registrations
                    .Where(x => x.IsConsumable && cacheIds.Contains(x.Id))
                    .FirstOrDefault());

                if (reg != null)
                {
                    return new RemoteCache { Id = reg.Id, Metadata = reg.Metadata };
                }
            }

            DiagContext.Controller.TraceWarning(
                "Lookup cache key '" + key + "' - cache was not found");
            // Fallback is any consumable agent, with NonExistentKey set to the requested key; the
            // result is null when no agent is consumable.
            return _registry.Query(registrations =>
                    registrations
                    .Where(x => x.IsConsumable)
                    .Select(x => new RemoteCache
                    {
                        Id = x.Id,
                        Metadata = x.Metadata,
                        NonExistentKey = key
                    })
                    .FirstOrDefault());
        }

        #endregion

        #region ICacheController

        public void Register(string key, CacheItemPriority priority, IExpiration expiration, ICache cache)
        {
            var id = GetCacheId(cache);
            // The cast throws if expiration is not an Expiration, and only its Absolute time is
            // stored.
            var absExpiration = ((Expiration)expiration).Absolute;
            var message = new System.Text.StringBuilder();
            message.Append("Register cache key '");
            message.Append(key);
            message.Append("' with expiration '");
            message.Append(absExpiration.ToString());
            message.Append("' for cache ");
            message.Append(id.ToString());

            DiagContext.Controller.TraceVerbose(message.ToString());

            // Upsert keyed by agent id and key: an existing pair gets the new priority and
            // expiration instead of a duplicate row.
            _cacheSource.Chain(source =>
            {
                if (source.Query<Cache, bool>(
                    caches => caches.Any(x => x.AgentId == id && x.Key == key)))
                {
                    source.Update<Cache>(
                        x => x.AgentId == id && x.Key == key,
                        (x) =>
                        {
                            x.CachePriority = priority;
                            x.ExpirationTime = absExpiration;
                        });
                }
                else
                {
                    source.Insert(new[]
                    {
                        new Cache
                        {
                            AgentId = id,
                            Key = key,
                            CachePriority = priority,
                            ExpirationTime = absExpiration,
                        }
                    });
                }
            });
        }

        public void Unregister(string key, ICache cache)
        {
            var id = GetCacheId(cache);

            DiagContext.Controller.TraceVerbose(
                "Unregister cache key " + key + " for cache " + id.ToString());

            _cacheSource.Delete<Cache>(entity => entity.Key == key && entity.AgentId == id);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Accepts only a RemoteCache whose Id is currently in the registry, so Register and
        /// Unregister throw before touching the data source.
        /// </summary>
        private Guid GetCacheId(ICache cache)
        {
            var remote = cache as RemoteCache;
            if (remote == null)
            {
                throw new ArgumentException("Only RemoteCache is supported");
            }

            if (_registry.Query(agents => agents.Where(agent => agent.Id == remote.Id)).Count() == 0)
            {
                throw new AgentIsNotRegisteredException();
            }

            return remote.Id;
        }

        private void OnAgentOff(AgentRegistration agentRegistration)
        {
            // Keys are read before the delete below, because afterwards the agent's rows are gone.
            var keys = _cacheSource.Query<Cache, string[]>(
                x => x.Where(obj => obj.AgentId == agentRegistration.Id).Select(obj => obj.Key).ToArray());

            foreach (var key in keys)
            {
                // Evicts the same key names from this process's ASP.NET cache.
                HttpRuntime.Cache.Remove(key);
            }

            _cacheSource.Delete<Cache>(entity => entity.AgentId == agentRegistration.Id);
        }

        #endregion

        private readonly IAgentRegistry _registry;
        private readonly IDataSource _cacheSource;
    }
}
