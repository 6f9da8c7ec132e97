using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    /// Security provider factory for OpenLDAP.
    /// </summary>
    [ResourceDisplayName("OpenLdapDisplayName")]
    public sealed class OpenLdapSecurityProviderFactory : ISecurityProviderFactory
    {
        /// <summary>
        /// OpenLDAP also lets the user-name, display-name and e-mail attributes and the chain-rule
        /// group search be configured.
        /// </summary>
        private static readonly string[] Settings = new[]
        {
            "LDAP Server URL",
            "LDAP Admin User",
            "LDAP Admin Password",
            "ARS Admin Groups",
            "User Name Attribute",
            "User Display Name Attribute",
            "User Email Attribute",
            "Use member chain rule group search"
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

        /// <summary>
        /// Gets an attribute name which contains user name.
        /// </summary>
        [ResourceDisplayName("UserNameAttributeDisplayName")]
        [ResourceDescription("UserNameAttributeDescription")]
        public string UserNameAttribute { get { return string.Empty; } }

        /// <summary>
        /// Gets an attribute name which contains user friendly name.
        /// </summary>
        [ResourceDisplayName("UserFriendlyNameAttributeDisplayName")]
        [ResourceDescription("UserFriendlyNameAttributeDescription")]
        public string UserDisplayNameAttribute { get { return string.Empty; } }

        /// <summary>
        /// Gets an attribute name which contains user e-mail.
        /// </summary>
        [ResourceDisplayName("UserMailAttributeDisplayName")]
        [ResourceDescription("UserMailAttributeDescription")]
        public string UserEmailAttribute { get { return string.Empty; } }

        /// <summary>
        /// Gets value which indicates whether to use chain rule search for resolving user groups.
        /// </summary>
        [ResourceDisplayName("UseChainRuleSearchDisplayName")]
        [ResourceDescription("UseChainRuleSearchDescription")]
        public bool UseMemberChainRuleGroupSearch { get { return false; } }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a list of supported settings.
        /// </summary>
        /// <returns>List of supported settings.</returns>
        public IEnumerable<string> GetSupportedSettings()
        {
            return Settings;
        }

        /// <summary>
        /// Creates security provider using specified settings.
        /// </summary>
        /// <param name="settings">Security provider settings.</param>
        /// <returns>Security provider instance.</returns>
        public ISecurityProvider Create(IDictionary<string, string> settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            // Create settings.
            var openldapSettings = new OpenLdapSettings(settings);
            // A separate provider type is used for OpenLDAP, with a search facility built on the
            // same settings.
            return new OpenLdapSecurityProvider(openldapSettings, new OpenLdapSearchFacility(openldapSettings));
        }

        #endregion
    }
}
