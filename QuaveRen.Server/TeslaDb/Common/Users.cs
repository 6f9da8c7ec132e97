/*
 * Defines the identity a session acts for and the one class that implements it. Two shared
 * instances, LocalAdmin and Anonymous, are recognised by reference as well as by their roles.
 * Create fills in defaults for any other user.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TeslaDb.Common
{
    /// <summary>The identity a session acts for.</summary>
    public interface IUser
    {
        string Name { get; }

        string Email { get; }

        /// <summary>The key of the user in its security provider.</summary>
        string Key { get; }

        string[] Roles { get; }

        bool IsAdmin();

        bool IsAnonymous();

        bool IsInRole(string role);

        /// <summary>The user as UTF-8 JSON.</summary>
        Task<byte[]> Serialize();
    }

    public static class Users
    {
        public const string LocalAdminName = "$local_admin";

        /// <summary>The store's own user: it passes every access check and trigger guard.</summary>
        public static readonly IUser LocalAdmin = new User(LocalAdminName, string.Empty, LocalAdminName, new[] { Role.AdministratorRole });

        /// <summary>The user of a request without credentials.</summary>
        public static readonly IUser Anonymous = new User("Anonymous", string.Empty, "Anonymous", new[] { Role.AnonymousRole });

        public static IUser Create(string name, string email, string key, string[] roles)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            // A missing email becomes empty, a missing key falls back to the name, and missing
            // roles become an empty array, so Roles is never null for users made here.
            return new User(name, email ?? string.Empty, key ?? name, roles ?? new string[0]);
        }

        private sealed class User : IUser
        {
            public User(string name, string email, string key, string[] roles)
            {
                Name = name;
                Email = email;
                Key = key;
                Roles = roles;
            }

            public string Name { get; }

            public string Email { get; }

            public string Key { get; }

            public string[] Roles { get; }

            /// <summary>
            /// True for the LocalAdmin instance itself or for any user holding "Administrator" in
            /// any letter case.
            /// </summary>
            public bool IsAdmin() => ReferenceEquals(this, LocalAdmin) || IsInRole(Role.AdministratorRole);

            public bool IsAnonymous() => ReferenceEquals(this, Anonymous) || IsInRole(Role.AnonymousRole);

            /// <summary>
            /// Role names match without regard to case, so "everyone" matches "Everyone".
            /// </summary>
            public bool IsInRole(string role) => Roles.Contains(role, StringComparer.OrdinalIgnoreCase);

            public Task<byte[]> Serialize()
            {
                // Writes an anonymous object, so the JSON has exactly the properties Name, Email,
                // Key and Roles.
                var json = JsonConvert.SerializeObject(new { Name, Email, Key, Roles });
                return Task.FromResult(System.Text.Encoding.UTF8.GetBytes(json));
            }

            public override string ToString() => Name;
        }
    }
}
