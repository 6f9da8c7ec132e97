/*
 * Combines two security providers behind one ISecurityProvider and routes each token call by a
 * one-character suffix. Tokens issued by the first provider get Provider1Suffix appended. Token
 * calls strip the suffix and use the first provider when it accepts the stripped token. Otherwise
 * the unchanged token goes to the second provider. Admin context and user context keys come only
 * from the second provider.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Security
{
    internal sealed class SecurityProviderChain : ISecurityProvider
    {
        /// <summary>
        /// Marks tokens issued by the first provider. A token from the second provider that happens
        /// to end with this character is still tried against the first provider before it falls
        /// through.
        /// </summary>
        public const string Provider1Suffix = "g";

        private readonly ISecurityProvider _provider1;
        private readonly ISecurityProvider _provider2;

        public SecurityProviderChain(ISecurityProvider provider1, ISecurityProvider provider2)
        {
            if (provider1 == null)
            {
                throw new ArgumentNullException("provider1");
            }
            if (provider2 == null)
            {
                throw new ArgumentNullException("provider2");
            }

            this._provider1 = provider1;
            this._provider2 = provider2;
        }

        /// <summary>
        /// The first provider wins whenever it returns a non-null token, so "abc" comes back as
        /// "abcg". The second provider is asked only when the first returns null, and its token is
        /// returned without a suffix.
        /// </summary>
        public string CreateToken(string username, string password, string custom)
        {
            string ret = null;

            if (this._provider1 != null)
            {
                ret = this._provider1.CreateToken(username, password, custom);
                if (ret != null)
                {
                    return ret + Provider1Suffix;
                }
            }

            if (this._provider2 != null)
            {
                ret = this._provider2.CreateToken(username, password, custom);
            }

            return ret;
        }

        public bool ValidateToken(string token)
        {
            bool result = false;

            // A suffixed token is stripped and checked by the first provider. If that check fails,
            // the full token, suffix included, is still offered to the second provider.
            if (IsPrimaryToken(token) && this._provider1 != null)
            {
                result = this._provider1.ValidateToken(token.Substring(0, token.Length - Provider1Suffix.Length));
            }
            return result || (this._provider2 != null && this._provider2.ValidateToken(token));
        }

        public void DisposeToken(string token)
        {
            this.Call(token, delegate(ISecurityProvider provider, string targetToken)
            {
                provider.DisposeToken(targetToken);
            });
        }

        public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles)
        {
            return this.Call(token, (provider, targetToken) => provider.FilterRoles(targetToken, roles), new IRole[0]);
        }

        public UserDescription GetUserDescription(string token)
        {
            return this.Call<UserDescription>(token, (provider, targetToken) => provider.GetUserDescription(targetToken), default(UserDescription));
        }

        public UserContext GetUserContext(string token)
        {
            return this.Call(token, (provider, targetToken) => provider.GetUserContext(targetToken), null);
        }

        public UserContext GetAdminContext()
        {
            return this._provider2.GetAdminContext();
        }

        public IEnumerable<string> GetUserContextKeys()
        {
            return this._provider2.GetUserContextKeys();
        }

        public string GetCacheKeySalt(string token)
        {
            return this.Call(token, (provider, targetToken) => provider.GetCacheKeySalt(targetToken), null);
        }

        /// <summary>
        /// Adapts an action to the generic router by returning true from it. The true or false
        /// result is discarded.
        /// </summary>
        private void Call(string token, Action<ISecurityProvider, string> call)
        {
            this.Call(token, (provider, targetToken) => { call(provider, targetToken);  return true; },false);
        }

        /// <summary>
        /// The first provider is used only after it validates the stripped token. An expired or
        /// unknown token that ends in the suffix therefore falls through to the second provider
        /// with its suffix intact. failResult is returned only when there is no second provider.
        /// </summary>
        private T Call<T>(string token, Func<ISecurityProvider, string, T> call, T failResult)
        {
            if (IsPrimaryToken(token) && this._provider1 != null)
            {
                // Try first provider
                string targetToken = token.Substring(0, token.Length - Provider1Suffix.Length);
        
                if (this._provider1.ValidateToken(targetToken))
                {
                    return call(this._provider1, targetToken);
                }
            }

            // Forward the call down the chain, if any, otherwise fail.
            return this._provider2 == null ? failResult : call(this._provider2, token);
        }

        private static bool IsPrimaryToken(string token)
        {
            return token != null && token.EndsWith(Provider1Suffix);
        }
    }
}
