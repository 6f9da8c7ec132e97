/*
 * OpenLDAP flavour of the LDAP security provider; it accepts only OpenLdapSettings and forwards
 * either constructor's arguments to the shared base class.
 */
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap
{
	sealed class OpenLdapSecurityProvider : LdapSecurityProviderBase
	{
		public OpenLdapSecurityProvider(OpenLdapSettings settings, SearchFacilityBase facility)
			: base(settings, facility)
		{
		}

		public OpenLdapSecurityProvider(OpenLdapSettings settings, ILdapProvider ldapProvider) 
            : base(settings, ldapProvider)
		{
		}
	}
}
