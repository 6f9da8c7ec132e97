/*
 * Builds and reads encrypted forms-authentication tickets that carry a user name and, when it
 * fits, that user's serialized UserData. Create first tries to embed the data and otherwise falls
 * back to an empty data string, reporting which happened through isCached. Parse decrypts a ticket
 * and rebuilds the data with UserData.Deserialize, which yields null for the empty string.
 */
using System;
using System.Web.Security;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    internal sealed class SecurityTicket
    {
        private const bool CacheUserData = true;

        private readonly UserData _userData;
        private readonly string _userName;

        private SecurityTicket(string username, UserData userData)
        {
            _userName = username;
            _userData = userData;
        }

        public string UserName { get { return _userName; } }

        public UserData UserData { get { return _userData; } }

        public static string Create(string username, UserData userData, out bool isCached)
        {
            // Serialize the user data.
            var userDataString = (userData != null ? userData.Serialize() : string.Empty);

            // Check if user data can fit into cookie.
            var result = CreateInternal(username, userDataString);
            // A ticket longer than 4096 characters is rebuilt without user data, and isCached
            // false tells the caller the data was left out.
            if (result != null && result.Length <= 4096)
            {
                isCached = true;
                return result;
            }

            // Create cookie without user data.
            isCached = false;
            return CreateInternal(username, string.Empty);
        }

        private static string CreateInternal(string username, string userDataString)
        {
            var now = DateTime.Now;
            // Version 2, persistent, and valid for 30 days from now; the user data string travels
            // inside the encrypted ticket.
            var ticket = new FormsAuthenticationTicket(2, username, now, now.AddDays(30.0), true, userDataString);
            return FormsAuthentication.Encrypt(ticket);
        }

        public static SecurityTicket Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            // Any decryption failure, whether a null result or a thrown exception, is traced as a
            // warning and turned into null.
            try
            {
                var ticket = FormsAuthentication.Decrypt(s);
                if (ticket == null)
                {
                    DiagContext.Instance.TraceWarning("Unable to decrypt token.");
                    return null;
                }

                var userData = UserData.Deserialize(ticket.Name, ticket.UserData);
                return new SecurityTicket(ticket.Name, userData);
            }
            catch (Exception e)
            {
                DiagContext.Instance.TraceWarning("Unable to decrypt token. {0}", e);
                return null;
            }
        }
    }
}
