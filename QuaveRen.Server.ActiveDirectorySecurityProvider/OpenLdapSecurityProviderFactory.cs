using System.Collections.Generic;
using System.ComponentModel;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    ///  OpenLdap Security Provider Factory.
    /// </summary>
    /// <remarks>This class is accessed via reflection so please do not change its name, namespace or functions (names and parameters) without updating Reporting Services well.</remarks>
    [ResourceDisplayName("OpenLdapDisplayName")]
    public sealed class OpenLdapSecurityProviderFactory : ISecurityProviderFactory
    {
        /// <summary>
        /// Keys returned by GetSupportedSettings. The first four match the Active Directory
        /// factory, and the last four exist only here.
        /// </summary>
        private static readonly string[] Settings = { "LDAP Server URL", "LDAP Admin User", "LDAP Admin Password", "ARS Admin Groups", "User Name Attribute", "User Display Name Attribute", "User Email Attribute", "Use member chain rule group search" };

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
        /// User name attribute name.
        /// </summary>
        [ResourceDisplayName("UserNameAttributeDisplayName")]
        [ResourceDescription("UserNameAttributeDescription")]
        public string UserNameAttribute { get { return string.Empty; } }

        /// <summary>
        /// User display name attribute name.
        /// </summary>
        [ResourceDisplayName("UserFriendlyNameAttributeDisplayName")]
        [ResourceDescription("UserFriendlyNameAttributeDescription")]
        public string UserDisplayNameAttribute { get { return string.Empty; } }

        /// <summary>
        /// User email attribute.
        /// </summary>
        [ResourceDisplayName("UserMailAttributeDisplayName")]
        [ResourceDescription("UserMailAttributeDescription")]
        public string UserEmailAttribute { get { return string.Empty; } }

        /// <summary>
        /// Use member chian rule search strategy.
        /// </summary>
        [ResourceDisplayName("UseChainRuleSearchDisplayName")]
        [ResourceDescription("UseChainRuleSearchDescription")]
        public bool UseMemberChainRuleGroupSearch { get { return false; } }

        /// <summary>
        /// Get supported setting keys.
        /// </summary>
        /// <returns>Supported key enumerable.</returns>
        public IEnumerable<string> GetSupportedSettings()
        {
            // Returns the shared static array itself, not a copy.
            return Settings;
        }

        /// <summary>
        /// Create a openldap security provider.
        /// </summary>
        /// <param name="settings">Provider Settings</param>
        /// <returns>An instance of type ISecurityProvider.</returns>
        public ISecurityProvider Create(IDictionary<string, string> settings)
        {
            // Rejected before any parsing, so a null dictionary never reaches OpenLdapSettings.
            if (settings == null)
            {
                throw new System.ArgumentNullException(nameof(settings));
            }

            // One settings instance is shared by the provider and the search facility. The
            // user-name attribute and the chain-rule choice therefore come from the same values
            // the provider sees.
            var olSettings = new OpenLdapSettings(settings);
            return new OpenLdapSecurityProvider(olSettings, new OpenLdapSearchFacility(olSettings));
        }
    }
}
