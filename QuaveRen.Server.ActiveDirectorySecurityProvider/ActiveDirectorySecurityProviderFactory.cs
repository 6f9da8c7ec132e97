using System.Collections.Generic;
using System.ComponentModel;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    /// Active Directory Security Provider Factory.
    /// </summary>
    /// <remarks>This class is accessed via reflection so please do not change its name, namespace or functions (names and parameters) without updating Reporting Services well.</remarks>
    [ResourceDisplayName("ActiveDirectoryDisplayName")]
    public sealed class ActiveDirectorySecurityProviderFactory : ISecurityProviderFactory
    {
        /// <summary>
        /// Keys returned by GetSupportedSettings. They are display names, not the property names
        /// below.
        /// </summary>
        private static readonly string[] AdSettings = {"LDAP Server URL", "LDAP Admin User", "LDAP Admin Password", "ARS Admin Groups"};

        /// <summary>
        /// The admin groups attribute.
        /// </summary>
        /// <remarks>These attribute variables are accessed via reflection from task allocation code so please do not change their names, namespace, type (always string) or the ResourceDisplayName/ResourceDescription attributes without updating Reporting Services well.</remarks>
        [ResourceDisplayName("AdminGroupsDisplayName")]
        [ResourceDescription("AdminGroupsDescription")]
        public string AdminGroups { get { return string.Empty; } }

        /// <summary>
        /// The LDAP Server URL attribute.
        /// </summary>
        [ResourceDisplayName("ServerUrlDisplayName")]
        [ResourceDescription("ServerUrlDescription")]
        public string LDAPServerURL { get { return string.Empty; } }

        /// <summary>
        /// The LDAP Admin User attribute.
        /// </summary>
        [ResourceDisplayName("RootUserDisplayName")]
        [ResourceDescription("RootUserDescription")]
        public string LDAPAdminUser { get { return string.Empty; } }

        /// <summary>
        /// The LDAP Admin Password attribute.
        /// </summary>
        [ResourceDisplayName("RootPasswordDisplayName")]
        [ResourceDescription("RootPasswordDescription")]
        [PasswordPropertyText(true)]
        public string LDAPAdminPassword { get { return string.Empty; } }

        /// <summary>
        /// Get supported setting keys.
        /// </summary>
        /// <returns>Supported key enumerable.</returns>
        public IEnumerable<string> GetSupportedSettings()
        {
            // Returns the shared static array itself, not a copy.
            return AdSettings;
        }

        /// <summary>
        /// Create an active directory security provider.
        /// </summary>
        /// <param name="settings">Provider Settings</param>
        /// <returns>An instance of type ISecurityProvider.</returns>
        public ISecurityProvider Create(IDictionary<string, string> settings)
        {
            // Rejected before any parsing, so a null dictionary never reaches
            // ActiveDirectoryLdapSettings.
            if (settings == null)
            {
                throw new System.ArgumentNullException(nameof(settings));
            }

            // The same settings instance goes to both the provider and the search facility, so
            // both read identical values.
            var adSettings = new ActiveDirectoryLdapSettings(settings);
            return new SecurityProvider(adSettings, new ActiveDirectorySearchFacility(adSettings));
        }
    }
}
