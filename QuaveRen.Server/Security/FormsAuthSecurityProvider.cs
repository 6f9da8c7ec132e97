/*
 * Checks logins against the ASP.NET membership and role providers and turns a session into an
 * encrypted forms-authentication ticket. CreateToken issues the ticket string. Every other method
 * that takes a token decrypts it again to recover the user name, so the token is the only state
 * passed between calls. Failed lookups are traced to the global diagnostic context and answered
 * with false, an empty role list or an empty description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Share.Security;

namespace QuaveRen.Server.Security
{
    internal sealed class FormsAuthSecurityProvider : ISecurityProvider
    {
        public string CreateToken(string username, string password, string custom)
        {
            // A rejected login returns null instead of throwing, so callers must test the result.
            var isValid = Membership.ValidateUser(username, password);
            if (!isValid)
            {
                return null;
            }

            // The ticket is persistent and times out 100 minutes after it is issued.
            return FormsAuthentication.Encrypt(new FormsAuthenticationTicket(username, true, 100));
        }

        public bool ValidateToken(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    var ticket = FormsAuthentication.Decrypt(token);
                    // An expired ticket is refused even though it decrypts. A live ticket is still
                    // refused if its user is no longer in the membership store.
                    if (ticket != null && !ticket.Expired)
                    {
                        return Membership.FindUsersByName(ticket.Name).Cast<MembershipUser>().Any();
                    }
                }
                catch (Exception ex)
                {
                    DiagContext.Global.TraceError(ex.ToString());
                }
            }

            return false;
        }

        public void DisposeToken(string token)
        {
        }

        public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles)
        {
            if (roles == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    var ticket = FormsAuthentication.Decrypt(token);
                    if (ticket != null)
                    {
                        var userRoles = Roles.GetRolesForUser(ticket.Name);
                        // Keeps the supplied roles whose Name exactly matches one of the user's
                        // roles. For example, Admin and Viewer for a user in Viewer yield only
                        // Viewer. The filter runs when the result is enumerated.
                        return roles.Where(x => userRoles.Contains(x.Name));
                    }
                }
                catch (Exception ex)
                {
                    DiagContext.Global.TraceError(ex.ToString());
                }
            }

            return new IRole[0];
        }

        public UserDescription GetUserDescription(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    var ticket = FormsAuthentication.Decrypt(token);
                    if (ticket != null)
                    {
                        var userDescription = new UserDescription { FriendlyUserName = ticket.Name };
                        userDescription.Email = GetUserEmail(ticket);
                        return userDescription;
                    }
                }
                catch (Exception ex)
                {
                    DiagContext.Global.TraceError(ex.ToString());
                }
            }

            return new UserDescription();
        }

        private static string GetUserEmail(FormsAuthenticationTicket ticket)
        {
            if (ticket == null)
            {
                throw new ArgumentNullException("ticket");
            }

            // If several users match the name, the first one's email is used. An unknown user
            // gives null.
            var membershipUser = Membership.FindUsersByName(ticket.Name).Cast<MembershipUser>().FirstOrDefault();
            if (membershipUser == null)
            {
                return null;
            }

            return membershipUser.Email;
        }

        public UserContext GetUserContext(string token)
        {
            // Each call returns a new, empty context whatever the token, matching the empty key
            // list from GetUserContextKeys.
            return new UserContextImpl();
        }

        public UserContext GetAdminContext()
        {
            return new UserContextImpl();
        }

        public IEnumerable<string> GetUserContextKeys()
        {
            return new string[0];
        }

        public string GetCacheKeySalt(string token)
        {
            return null;
        }
    }
}
