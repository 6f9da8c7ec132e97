/*
 * Forwards cache registration and unregistration to the remote controller service, identifying
 * this agent by Settings.AgentId, and runs every call through RelyableClientHelper.UsingRetries
 * with channels from the injected factory.
 */
namespace QuaveRen.Server.Runner.Remoting
{
    using System;
    using System.Security.Permissions;

    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Remoting;
    using QuaveRen.Server.Remoting.Controller;
    using QuaveRen.Server.Runner.Resources;

    /// <summary>
    /// Asserts unrestricted file I/O permission for code access security checks made during these
    /// calls.
    /// </summary>
    [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
    internal class CacheControllerProxy : ICacheController
    {
        #region Fields

        private readonly IControllerFactory _clientFactory;

        #endregion

        #region Constructors and Destructors

        public CacheControllerProxy(IControllerFactory clientFactory)
        {
            if (clientFactory == null)
            {
                throw new ArgumentNullException("clientFactory");
            }

            _clientFactory = clientFactory;
        }

        #endregion

        #region Public Methods and Operators

        public void Register(string key, CacheItemPriority priority, IExpiration expiration, ICache cache)
        {
            // The cache argument itself is never sent; the controller only receives the key, the
            // priority, the expiration as a data contract, and this agent's id.
            var agentCache = new AgentCache { Id = Settings.AgentId };
            RelyableClientHelper.UsingRetries(
                _clientFactory, (client) => client.RegisterCache(key, priority, expiration.ToDataContract(), agentCache));
        }

        public void Unregister(string key, ICache cache)
        {
            var agentCache = new AgentCache { Id = Settings.AgentId };
            // Unregistration sends only the key and the agent id.
            RelyableClientHelper.UsingRetries(
                _clientFactory, (client) => client.UnregisterCache(key, agentCache));
        }

        #endregion
    }
}
