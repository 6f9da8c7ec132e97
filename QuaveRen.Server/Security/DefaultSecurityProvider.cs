/*
 * Signs users in against the User documents of the store and checks the tokens it issues.
 * CreateToken verifies the password against the stored salt and hash and encrypts a new ticket.
 * Every later call reads the ticket back through ReadTicket and ReadUser, which reject tokens that
 * are expired or disposed. The disposed ticket ids sit in one static dictionary, so every instance
 * of this provider in the process shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Share.Security;
using TeslaDb.Common;

namespace QuaveRen.Server.Security
{
    /// <summary>
    /// The built-in security provider: users are the User documents of the store, checked by name
    /// and password hash. A token is an encrypted ticket of the user name, an id and its expiry
    /// time; a disposed token is refused until it would have expired anyway.
    /// </summary>
    public sealed class DefaultSecurityProvider : ISecurityProvider
    {
        private const int SaltSize = 16;
        private const int HashSize = 32;
        /// <summary>
        /// VerifyPassword uses this same constant, and the stored text does not record it, so
        /// changing it makes every existing hash fail to verify.
        /// </summary>
        private const int Iterations = 10000;

        /// <summary>
        /// Keyed by ticket id, with the ticket's expiry as the value, so DisposeToken can drop an
        /// entry once that time has passed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> DisposedTokens = new ConcurrentDictionary<string, DateTime>();

        private readonly IDocumentEngine _store;

        public DefaultSecurityProvider(IDocumentEngine store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            _store = store;
            // Tokens last 100 minutes unless this internal property is set before CreateToken
            // runs.
            TokenLifetime = TimeSpan.FromMinutes(100);
        }

        /// <summary>
        /// How long a token stays valid after it is created.
        /// </summary>
        internal TimeSpan TokenLifetime { get; set; }

        /// <summary>
        /// The form a password is kept in in a User document: salt and PBKDF2 hash, in base64.
        /// </summary>
        public static string HashPassword(string password)
        {
            using (var derive = new Rfc2898DeriveBytes(password ?? string.Empty, SaltSize, Iterations))
            {
                // The stored text is "salt$hash". Base64 has no '$' character, so VerifyPassword
                // can split on it and always get exactly two parts.
                return Convert.ToBase64String(derive.Salt) + "$" + Convert.ToBase64String(derive.GetBytes(HashSize));
            }
        }

        private static bool VerifyPassword(string password, string stored)
        {
            // Null or empty stored text gives one part after the split and so fails the check
            // below.
            var parts = (stored ?? string.Empty).Split('$');
            if (parts.Length != 2)
            {
                return false;
            }

            try
            {
                using (var derive = new Rfc2898DeriveBytes(password ?? string.Empty, Convert.FromBase64String(parts[0]), Iterations))
                {
                    var expected = Convert.FromBase64String(parts[1]);
                    var actual = derive.GetBytes(expected.Length);
                    // The derived length follows the stored hash, not HashSize. An empty hash part
                    // would match an empty result, so the length check rejects it.
                    return expected.Length > 0 && actual.SequenceEqual(expected);
                }
            }
            catch (FormatException)
            {
                // Base64 that cannot be read in either part counts as a wrong password rather than
                // an error.
                return false;
            }
        }

        /// <summary>
        /// Returns null when the user is unknown or the password does not match.
        /// </summary>
        public string CreateToken(string username, string password, string custom)
        {
            var user = FindUser(username);
            if (user == null || !VerifyPassword(password, user.Password))
            {
                return null;
            }

            // The name is taken from the stored document, not from the input, so the ticket
            // carries the stored spelling.
            var ticket = new Ticket
            {
                Id = Guid.NewGuid().ToString("N"),
                UserName = user.Name,
                Expires = DateTime.UtcNow + TokenLifetime
            };
            return JsonConvert.SerializeObject(ticket).Encrypt();
        }

        public bool ValidateToken(string token)
        {
            return ReadUser(token) != null;
        }

        public void DisposeToken(string token)
        {
            var ticket = ReadTicket(token);
            if (ticket != null)
            {
                // Tokens that cannot be read are not recorded, but the cleanup below still runs.
                DisposedTokens[ticket.Id] = ticket.Expires;
            }

            // Entries of tokens that have expired anyway are no longer needed.
            foreach (var expired in DisposedTokens.Where(x => x.Value < DateTime.UtcNow).Select(x => x.Key).ToArray())
            {
                DateTime dummy;
                // A false result, when another thread removed the entry first, is ignored.
                DisposedTokens.TryRemove(expired, out dummy);
            }
        }

        public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles)
        {
            var user = ReadUser(token);
            if (user == null || roles == null)
            {
                // An invalid token or null roles gives an empty array, not null.
                return new IRole[0];
            }

            var userRoles = user.Roles ?? new string[0];
            // Roles keep their input order. A role survives only when the user's list holds its
            // name, ignoring case.
            return roles.Where(x => userRoles.Contains(x.Name, StringComparer.OrdinalIgnoreCase)).ToArray();
        }

        public UserDescription GetUserDescription(string token)
        {
            var user = ReadUser(token);
            if (user == null)
            {
                return new UserDescription();
            }

            // The user name serves as both the display name and the key.
            return new UserDescription { FriendlyUserName = user.Name, Email = user.Email, Key = user.Name };
        }

        public UserContext GetUserContext(string token)
        {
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

        private User FindUser(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // The session runs as the local admin. It loads every User document and takes the
            // first name that matches, ignoring case.
            using (var session = _store.OpenSession(Users.LocalAdmin))
            {
                return session.GetCollection<User>().AsEnumerable()
                    .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The user of a valid token: readable, not expired, not disposed and still in the store.
        /// </summary>
        private User ReadUser(string token)
        {
            var ticket = ReadTicket(token);
            // Expiry is compared in UTC, the same clock CreateToken used to set it.
            if (ticket == null || ticket.Expires < DateTime.UtcNow || DisposedTokens.ContainsKey(ticket.Id))
            {
                return null;
            }

            // The user is looked up again on each call, so deleting the User document ends its
            // tokens at once.
            return FindUser(ticket.UserName);
        }

        private static Ticket ReadTicket(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                // Tokens that cannot be decrypted or deserialized turn into null, with a warning,
                // instead of throwing to the caller.
                return JsonConvert.DeserializeObject<Ticket>(token.Decrypt());
            }
            catch (Exception ex)
            {
                DiagContext.Global.TraceWarning("Unreadable security token: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Issued tokens are JSON of this class, so renaming its properties would make outstanding
        /// tokens unreadable.
        /// </summary>
        private sealed class Ticket
        {
            public string Id { get; set; }

            public string UserName { get; set; }

            public DateTime Expires { get; set; }
        }
    }
}
