using System;
using System.Security.Permissions;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Runner.Remoting
{
    /// <summary>
    /// The assert lets members of this class do file I/O even when callers further up the stack
    /// lack that permission.
    /// </summary>
    [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
    internal class CacheControllerProxy : ICacheController
    {
        private readonly IControllerFactory _clientFactory;

        public CacheControllerProxy(IControllerFactory clientFactory)
        {
            if(clientFactory == null) throw new ArgumentNullException("clientFactory");
            _clientFactory = clientFactory;
        }

        public void Register(string key, CacheItemPriority priority, IExpiration expiration, ICache cache)
        {
            // we don't use the cache parameter since that cache is in this same appdomain
            var agentCache = new AgentCache { Id = Resources.Settings.AgentId };
            _clientFactory.UsingRetries(client => client.RegisterCache(key, priority, expiration.ToDataContract(), agentCache));
        }

        public void Unregister(string key, ICache cache)
        {
            // we don't use the cache parameter since that cache is in this same appdomain
            var agentCache = new AgentCache{Id = Resources.Settings.AgentId};
            _clientFactory.UsingRetries(client => client.UnregisterCache(key, agentCache));
        }
    }
}
