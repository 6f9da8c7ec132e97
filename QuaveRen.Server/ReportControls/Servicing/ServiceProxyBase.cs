using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.ServiceModel;

namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>
    /// Base of the proxies a client site hosts: they forward each call to the report server whose
    /// address the site's appSettings give ("ReportServerUrl", the server site's root). When the
    /// site also names a user ("ReportServerUserName", "ReportServerPassword"), the proxy signs in
    /// once and passes that user's token on calls whose client sends none.
    /// </summary>
    public abstract class ServiceProxyBase
    {
        public const string ServerUrlSetting = "ReportServerUrl";
        public const string UserNameSetting = "ReportServerUserName";
        public const string PasswordSetting = "ReportServerPassword";

        /// <summary>The tokens obtained so far, by server address and user name.</summary>
        private static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();

        /// <summary>The server of the site's settings with the token of the site's user (null without one).</summary>
        protected RemoteEndpoint RetrieveRemoteEndpoint()
        {
            var address = ConfigurationManager.AppSettings[ServerUrlSetting];
            if (string.IsNullOrEmpty(address))
                throw new InvalidOperationException(string.Format("The appSettings key '{0}' does not name the report server.", ServerUrlSetting));

            var userName = ConfigurationManager.AppSettings[UserNameSetting];
            string token = null;
            if (!string.IsNullOrEmpty(userName))
            {
                var key = address + "\n" + userName;
                if (!Tokens.TryGetValue(key, out token))
                {
                    token = ResolveSecurityToken(address, userName, ConfigurationManager.AppSettings[PasswordSetting]);
                    if (!string.IsNullOrEmpty(token))
                        Tokens[key] = token;
                }
            }

            return new RemoteEndpoint { Address = address, SecurityToken = token };
        }

        /// <summary>A channel of the service to the endpoint's server.</summary>
        protected T CreateClient<T>(RemoteEndpoint remoteEndpoint) where T : class, IClientChannel
        {
            if (remoteEndpoint == null)
                throw new ArgumentNullException("remoteEndpoint");

            return ServiceClientFactory.Create<T>(remoteEndpoint);
        }

        /// <summary>Signs the user in at the server and gives the token.</summary>
        protected abstract string ResolveSecurityToken(string address, string username, string password);
    }
}
