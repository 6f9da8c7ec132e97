/*
 * Exercises sign-in through the security provider registry, the built-in provider and agent
 * tokens. Each test builds a store with one user and two roles. The chain test compiles a custom
 * provider factory from source into the folder the registry scans, then configures and selects it
 * by key. The chained provider must then accept tokens from both the stored user and the custom
 * provider, resolve users with their roles, and reject a token once it has been disposed. The
 * compiled assembly is deleted in a finally block whatever the outcome.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using Microsoft.CSharp;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using TeslaDb.Common;
using TeslaDb.Documents;
using Xunit;
using IRole = QuaveRen.Server.Security.IRole;
using Role = QuaveRen.Server.Security.Domain.Role;
using StoreRole = TeslaDb.Common.Role;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// Sign-in as the server does it: the registry builds the built-in provider over the store's
    /// users, chained with a custom provider found in the SecurityProviders folder.
    /// </summary>
    public class SecurityTests
    {
        /// <summary>
        /// Equals the namespace-qualified name of the factory class in CustomProviderSource, and
        /// the registry lists and selects providers by this key.
        /// </summary>
        private const string FactoryKey = "CoreTests.CustomProviderFactory";

        /// <summary>
        /// The custom provider accepts any user name whose password equals the configured Secret
        /// and issues a token of custom: followed by that name. GetUserDescription cuts off those 7
        /// leading characters, so custom:x gives back x. The DisplayName attributes supply the
        /// names the registry reports for the provider and its setting.
        /// </summary>
        private const string CustomProviderSource = @"
using System.Collections.Generic;
using System.ComponentModel;
using QuaveRen.Server.Security;
namespace CoreTests
{
    [DisplayName(""Core test provider"")]
    public class CustomProviderFactory : ISecurityProviderFactory
    {
        [DisplayName(""Secret word"")]
        public string Secret { get; set; }
        public IEnumerable<string> GetSupportedSettings() { return new[] { ""Secret"" }; }
        public ISecurityProvider Create(IDictionary<string, string> settings) { return new CustomProvider(settings[""Secret""]); }
    }
    public class CustomProvider : ISecurityProvider
    {
        private readonly string _secret;
        public CustomProvider(string secret) { _secret = secret; }
        public string CreateToken(string username, string password, string custom) { return password == _secret ? ""custom:"" + username : null; }
        public bool ValidateToken(string token) { return token != null && token.StartsWith(""custom:""); }
        public void DisposeToken(string token) { }
        public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles) { return roles; }
        public UserDescription GetUserDescription(string token) { return new UserDescription { FriendlyUserName = token.Substring(7) }; }
        public UserContext GetUserContext(string token) { return null; }
        public UserContext GetAdminContext() { return null; }
        public IEnumerable<string> GetUserContextKeys() { return new[] { ""Region"" }; }
        public string GetCacheKeySalt(string token) { return null; }
    }
}";

        private static IDocumentEngine CreateStore()
        {
            // CreateNew makes the engine start from a new database file in the directory
            // CoreTestHelpers.TempDirectory gives.
            var store = new EngineBuilder { DbFile = new FileInfo(Path.Combine(CoreTestHelpers.TempDirectory(), "store.db")), CreateNew = true }
                .AddDocumentType<User>()
                .Build();
            using (var session = store.OpenSession(Users.LocalAdmin))
            {
                // The only user is stored with a hash from DefaultSecurityProvider.HashPassword,
                // and the built-in provider checks the plain password pw against it. Of the two
                // stored roles, only Sales is assigned to this user.
                session.GetCollection<User>().Add(new User { Name = "anna", Email = "anna@example.test", Password = DefaultSecurityProvider.HashPassword("pw"), Roles = new[] { "Sales" } });
                session.GetCollection<StoreRole>().Add(new StoreRole("Sales"));
                session.GetCollection<StoreRole>().Add(new StoreRole("Finance"));
                session.ApplyChanges();
            }
            return store;
        }

        /// <summary>
        /// Builds the custom provider's assembly into the folder the registry scans by default.
        /// </summary>
        private static string BuildCustomProvider()
        {
            // One level above the test assembly's base directory, which is the registry's default
            // scan location.
            var folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "SecurityProviders"));
            Directory.CreateDirectory(folder);
            // A new GUID gives every build its own file name.
            var output = Path.Combine(folder, "CoreTests.CustomProvider." + Guid.NewGuid().ToString("N") + ".dll");
            // System.dll and the assembly that defines ISecurityProvider are the only references
            // the source is compiled against.
            var options = new CompilerParameters(new[] { "System.dll", typeof(ISecurityProvider).Assembly.Location }, output);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, CustomProviderSource);
            // On failure the compiler errors are joined into the assertion message.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return output;
        }

        [Fact]
        public void RegistryChainsTheDefaultProviderWithACustomOneFromTheSecurityProvidersFolder()
        {
            var assembly = BuildCustomProvider();
            try
            {
                var store = CreateStore();
                var services = new ServiceContainer();
                services.Insert<IConfiguration>(new MemoryConfiguration());
                services.Insert(store);
                var registry = new SecurityProvidersRegistry(services);

                // The registry already lists the custom factory before anything is selected, yet
                // still creates the built-in provider.
                Assert.Contains(registry.GetProviderList(), x => x.Key == FactoryKey && x.Value == "Core test provider");
                Assert.IsType<DefaultSecurityProvider>(registry.CreateProvider());

                // The setting is saved before the key becomes current. ReadSettings then returns
                // both the stored value and the DisplayName taken from the factory's property.
                registry.SaveSetting(FactoryKey, "Secret", "s3");
                registry.CurrentProviderKey = FactoryKey;
                var setting = registry.ReadSettings(FactoryKey)["Secret"];
                Assert.Equal("s3", setting.Value);
                Assert.Equal("Secret word", setting.DisplayName);

                // Now a chain: the stored user with the right password gets a built-in token
                // ending in Provider1Suffix, and an unstored name with the custom secret gets the
                // custom token unchanged. Validation and user descriptions work for either kind of
                // token.
                var provider = registry.CreateProvider();
                var annaToken = provider.CreateToken("anna", "pw", null);
                var carlToken = provider.CreateToken("carl", "s3", null);
                Assert.EndsWith(SecurityProviderChain.Provider1Suffix, annaToken);
                Assert.Equal("custom:carl", carlToken);
                Assert.True(provider.ValidateToken(annaToken));
                Assert.True(provider.ValidateToken(carlToken));
                Assert.Equal("anna", provider.GetUserDescription(annaToken).FriendlyUserName);
                Assert.Equal("carl", provider.GetUserDescription(carlToken).FriendlyUserName);
                // Context keys come from the custom provider, since the built-in one adds none to
                // this list.
                Assert.Equal(new[] { "Region" }, provider.GetUserContextKeys());
                // A wrong password that neither provider accepts gives null, not an exception.
                Assert.Null(provider.CreateToken("anna", "wrong", null));

                // The server's own resolution of a token into a store user with its roles.
                services.Insert(provider);
                // Registering the chain in services lets ResolveUser check the token with it. The
                // resolved roles are the stored Sales role plus Everyone.
                var user = UserIdentificationImpl.ResolveUser(annaToken, store, services);
                Assert.Equal("anna", user.Name);
                Assert.Equal(new[] { "Everyone", "Sales" }, user.Roles.OrderBy(x => x));

                // After disposal the token no longer validates, and resolving it throws
                // AuthenticationException instead of returning a user.
                provider.DisposeToken(annaToken);
                Assert.False(provider.ValidateToken(annaToken));
                Assert.Throws<AuthenticationException>(() => UserIdentificationImpl.ResolveUser(annaToken, store, services));
            }
            finally
            {
                File.Delete(assembly);
            }
        }

        [Fact]
        public void DefaultTokensExpireAndNeedAStoredUser()
        {
            var store = CreateStore();
            var provider = new DefaultSecurityProvider(store);
            // A name that is not in the store gets no token, even with a password that matches the
            // stored user's.
            Assert.Null(provider.CreateToken("nobody", "pw", null));
            Assert.False(provider.ValidateToken("not a token"));
            Assert.False(provider.ValidateToken(null));

            // The upper-case name still signs in, so the user-name match ignores case.
            var token = provider.CreateToken("ANNA", "pw", null);
            // FilterRoles keeps only the roles assigned to the token's user, so Finance is
            // dropped.
            var roles = provider.FilterRoles(token, new IRole[] { new Role("Sales"), new Role("Finance") });
            Assert.Equal(new[] { "Sales" }, roles.Select(x => x.Name));

            // A negative lifetime makes the next token expired as soon as it is created. Such a
            // token fails validation, and FilterRoles gives it no roles.
            provider.TokenLifetime = TimeSpan.FromSeconds(-1);
            var expired = provider.CreateToken("anna", "pw", null);
            Assert.False(provider.ValidateToken(expired));
            Assert.Empty(provider.FilterRoles(expired, new IRole[] { new Role("Sales") }));

            // Removing the user makes the earlier token fail validation, so a valid token also
            // depends on its user still being in the store.
            using (var session = store.OpenSession(Users.LocalAdmin))
            {
                session.GetCollection<User>().Remove(x => x.Name == "anna");
                session.ApplyChanges();
            }
            Assert.False(provider.ValidateToken(token));
        }

        [Fact]
        public void AgentTokensCarryTheirRoles()
        {
            // An agent token carries its role list, and validating it gives the fixed name $agent
            // with those same roles.
            var token = AgentAuthorization.CreateAgentToken(new[] { "Sales" });
            var agent = AgentAuthorization.ValidateAgentToken(token);
            Assert.Equal("$agent", agent.Name);
            Assert.Equal(new[] { "Sales" }, agent.Roles);
            // A null role list becomes Administrator.
            Assert.Equal(new[] { "Administrator" }, AgentAuthorization.ValidateAgentToken(AgentAuthorization.CreateAgentToken(null)).Roles);
            // A made-up string ending in $agent validates to null rather than throwing.
            Assert.Null(AgentAuthorization.ValidateAgentToken("garbage$agent"));
            // Dropping the first character is enough for IsAgentToken to reject the token.
            Assert.False(AgentAuthorization.IsAgentToken(token.Substring(1)));
        }
    }
}
