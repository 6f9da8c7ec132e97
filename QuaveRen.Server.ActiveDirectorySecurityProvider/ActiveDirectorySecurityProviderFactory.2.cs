using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    /// Security provider factory for Windows Active Directory.
    /// </summary>
    [ResourceDisplayName("ActiveDirectoryDisplayName")]
    public sealed class ActiveDirectorySecurityProviderFactory : ISecurityProviderFactory
    {
        /// <summary>
        /// Setting keys the server passes to Create; they must match the names
        /// ActiveDirectoryLdapSettings reads.
        /// </summary>
        private static readonly string[] AdSettings = new []
        {
            "LDAP Server URL",
            "LDAP Admin User",
            "LDAP Admin Password",
            "ARS Admin Groups"
        };

        #region Properties

        /// <summary>
        /// Gets the list of administrator groups.
        /// </summary>
        [ResourceDisplayName("AdminGroupsDisplayName")]
        [ResourceDescription("AdminGroupsDescription")]
        public string AdminGroups { get { return string.Empty; } }

        /// <summary>
        /// Gets an LDAP server URL.
        /// </summary>
        [ResourceDisplayName("ServerUrlDisplayName")]
        [ResourceDescription("ServerUrlDescription")]
        public string LDAPServerURL { get { return string.Empty; } }

        /// <summary>
        /// Gets a login of an LDAP admin user.
        /// </summary>
        [ResourceDisplayName("RootUserDisplayName")]
        [ResourceDescription("RootUserDescription")]
        public string LDAPAdminUser { get { return string.Empty; } }

        /// <summary>
        /// Gets a password of an LDAP admin user.
        /// </summary>
        [ResourceDisplayName("RootPasswordDisplayName")]
        [ResourceDescription("RootPasswordDescription")]
        [PasswordPropertyText(true)]
        public string LDAPAdminPassword { get { return string.Empty; } }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a list of supported settings.
        /// </summary>
        /// <returns>List of supported settings.</returns>
        public IEnumerable<string> GetSupportedSettings()
        {
            return AdSettings;
        }

        /// <summary>
        /// Creates security provider using specified settings.
        /// </summary>
        /// <param name="settings">Security provider settings.</param>
        /// <returns>Security provider instance.</returns>
        public ISecurityProvider Create(IDictionary<string, string> settings)
        {
            // Each call builds a new provider; the same settings object is shared by the provider
            // and its search facility.
            if (settings == null)
                throw new ArgumentNullException("settings");

            var providerSettings = new ActiveDirectoryLdapSettings(settings);
            return new SecurityProvider(
                providerSettings, 
                new ActiveDirectorySearchFacility(providerSettings));
        }

        #endregion
    }
}
