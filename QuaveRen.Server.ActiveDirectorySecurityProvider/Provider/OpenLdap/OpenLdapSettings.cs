/*
 * Reads the OpenLDAP options from the settings dictionary. The user name, display name and e-mail
 * attributes are passed to GetSetting with cn, displayName and mail as fallbacks. A flag chooses
 * chain-rule group search, which OpenLdapSearchFacility reads.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap
{
	sealed class OpenLdapSettings : LdapSettings
	{
		internal const string PropertyUserName = "User Name Attribute";
		internal const string PropertyUserFriendlyName = "User Display Name Attribute";
		internal const string PropertyUserMail = "User Email Attribute";

	    internal const string PropertyUseChainRuleSearch =  "Use member chain rule group search";

		public OpenLdapSettings(IDictionary<string, string> settings)
			: base(settings)
		{
		}

		public override string UserNameAttribute
		{
			get { return GetSetting(PropertyUserName, "cn"); }
		}

		public override string UserFriendlyNameAttribute
		{
			get { return GetSetting(PropertyUserFriendlyName, "displayName"); }
		}

		public override string UserMailAttribute
		{
			get { return GetSetting(PropertyUserMail, "mail"); }
		}

		public bool UseMemberChainRuleSearch
		{
		    get
		    {
                var useChainRule = GetSetting(PropertyUseChainRuleSearch, bool.FalseString);
                bool useChainRuleBool;
                // TryParse accepts true or false in any case; any other text, such as yes, leaves
                // the result false.
                bool.TryParse(useChainRule, out useChainRuleBool);
		        return useChainRuleBool;
		    }
		}
	}
}
