/*
 * Runs the OpenLDAP security provider against a test directory and checks tokens, user data and
 * role mapping. A provider is built one of two ways. Create stores a current key and settings in a
 * registry, as the controller would. The other tests pass Settings straight to
 * CreateCustomProvider. Both paths look up the factory by Key. Each Registry call makes a new
 * service container holding its own in-memory Configuration, so no stored setting carries over
 * between tests.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using Xunit;

namespace QuaveRen.Tests.Ldap
{
    /// <summary>
    /// The OpenLDAP provider against slapd on 127.0.0.1:3890 (tests/services, seed tests/Ldap/seed.ldif),
    /// loaded by SecurityProvidersRegistry from build/SecurityProviders as the controller loads it.
    /// </summary>
    public class OpenLdapProviderTests
    {
        /// <summary>
        /// Minimal IRole, so FilterRoles can be given plain named roles and its result compared by
        /// Name.
        /// </summary>
        internal sealed class Role : IRole
        {
            public Role(string name) { Name = name; }
            public string Name { get; }
        }

        /// <summary>
        /// Builds a new dictionary on every call, so each caller gets its own instance. The two
        /// UserContext.* entries map the context keys Dept and Bio to directory attributes;
        /// ReadsDescriptionAndUserContext expects both keys in the user context.
        /// </summary>
        internal static Dictionary<string, string> Settings() => new Dictionary<string, string>
        {
            { "LDAP Server URL", "ldap://127.0.0.1:3890/dc=example,dc=org" },
            { "LDAP Admin User", "cn=admin,dc=example,dc=org" },
            { "LDAP Admin Password", "admin" },
            { "ARS Admin Groups", "ReportAdmins" },
            { "User Name Attribute", "uid" },
            { "UserContext.Dept", "departmentNumber" },
            { "UserContext.Bio", "description" },
        };

        /// <summary>
        /// Used both as the registry's current provider key and as the key each setting is saved
        /// under.
        /// </summary>
        const string Key = "QuaveRen.Server.ActiveDirectorySecurityProvider.OpenLdapSecurityProviderFactory";

        sealed class Configuration : IConfiguration
        {
            /// <summary>
            /// Settings stored per section; a section never set reads as empty.
            /// </summary>
            readonly Dictionary<ConfigurationSection, IDictionary<string, string>> _sections = new Dictionary<ConfigurationSection, IDictionary<string, string>>();
            /// <summary>
            /// Returns a copy of the stored settings, or an empty dictionary for an unknown
            /// section, so a caller that edits the result leaves the stored settings unchanged.
            /// </summary>
            public IDictionary<string, string> Get(ConfigurationSection section) =>
                new Dictionary<string, string>(_sections.TryGetValue(section, out var s) ? s : new Dictionary<string, string>());
            /// <summary>
            /// Stores the caller's dictionary itself and replaces any earlier settings of that
            /// section.
            /// </summary>
            public void Set(ConfigurationSection section, IDictionary<string, string> settings) => _sections[section] = settings;
        }

        static SecurityProvidersRegistry Registry()
        {
            // A new container and configuration per call, so every registry starts with no stored
            // settings.
            var services = new ServiceContainer();
            services.Insert<IConfiguration>(new Configuration());
            return new SecurityProvidersRegistry(services);
        }

        /// <summary>
        /// As the controller does: the stored provider key and its stored settings (the registry hands
        /// UserContext.* settings only to the Active Directory factory).
        /// </summary>
        static ISecurityProvider Create()
        {
            var registry = Registry();
            // The key is set before the settings are saved and before the provider is created, as
            // the stored key is what the parameterless CreateCustomProvider goes by in this path.
            registry.CurrentProviderKey = Key;
            // Saves the settings one by one under the factory's key, the same values the other
            // tests pass directly.
            foreach (var setting in Settings())
                registry.SaveSetting(Key, setting.Key, setting.Value);
            return registry.CreateCustomProvider();
        }

        [Fact]
        public void LogsInValidatesAndDisposesToken()
        {
            var provider = Create();
            var token = provider.CreateToken("alice", "wonderland", null);
            Assert.False(string.IsNullOrEmpty(token));
            // A wrong password and an unknown user both yield null rather than an exception.
            Assert.Null(provider.CreateToken("alice", "wrong", null));
            Assert.Null(provider.CreateToken("nobody", "wonderland", null));
            Assert.True(provider.ValidateToken(token));
            // A token with its last eight characters cut off must fail, so validation covers the
            // whole token, not just a prefix of it.
            Assert.False(provider.ValidateToken(token.Substring(0, token.Length - 8)));
            provider.DisposeToken(token);
        }

        [Fact]
        public void ReadsDescriptionAndUserContext()
        {
            // Direct path: the factory key and settings go in as arguments, with no stored key or
            // settings.
            var provider = Registry().CreateCustomProvider(Key, Settings());
            var token = provider.CreateToken("alice", "wonderland", null);
            var description = provider.GetUserDescription(token);
            Assert.Equal("Alice Liddell", description.FriendlyUserName);
            Assert.Equal("alice@example.org", description.Email);

            var context = provider.GetUserContext(token);
            Assert.Equal("42", context["Dept"]);
            Assert.Equal("alice", context["uid"]);
            // Bio comes back as an empty string, not as a missing key.
            Assert.Equal("", context["Bio"]);
            // The keys are the two mapped ones plus uid, displayName and mail. They are sorted
            // case-insensitively so the assertion does not depend on the provider's order.
            Assert.Equal(new[] { "Bio", "Dept", "displayName", "mail", "uid" },
                provider.GetUserContextKeys().OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase));
            // The cache key salt carries the context value (Dept=42), so cached results differ
            // between users of different departments.
            Assert.Contains("Dept=42", provider.GetCacheKeySalt(token));
            // The admin context holds the mapped key with an empty value.
            Assert.Equal("", provider.GetAdminContext()["Dept"]);
        }

        [Fact]
        public void MapsGroupsToRoles()
        {
            var provider = Create();
            // Five candidate roles, some matching none of the users' groups, to show which ones
            // the provider keeps.
            var roles = new[] { "Administrator", "Reporters", "Staff", "ReportAdmins", "Other" }.Select(x => new Role(x)).ToArray();

            var alice = provider.CreateToken("alice", "wonderland", null);
            // The kept roles come back in the order given: of the five, only Reporters and Staff
            // match the first user.
            Assert.Equal(new[] { "Reporters", "Staff" }, provider.FilterRoles(alice, roles).Select(x => x.Name));

            var bob = provider.CreateToken("bob", "canwefixit", null);
            Assert.Equal(new[] { "Administrator", "ReportAdmins" }, provider.FilterRoles(bob, roles).Select(x => x.Name));
            // A string that is not a token yields an empty result rather than an exception.
            Assert.Empty(provider.FilterRoles("not a token", roles));
        }

        [Fact]
        public void KeepsDataOfAnOversizedTicketOnTheServer()
        {
            var provider = Registry().CreateCustomProvider(Key, Settings());
            var token = provider.CreateToken("carol", "longstory", null);
            // With her description the ticket would pass 4096 characters: it carries only the name.
            Assert.InRange(token.Length, 1, 500);
            // Her long description is still readable through the short token, so the data stays
            // with the provider on the server.
            Assert.StartsWith("Carol writes long reports.", provider.GetUserContext(token)["Bio"]);
            Assert.Equal("Carol Long", provider.GetUserDescription(token).FriendlyUserName);
            // Disposes the token after its server-side data has been read back.
            provider.DisposeToken(token);
        }
    }
}
