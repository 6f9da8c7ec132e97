/*
 * Active Directory flavour of the LDAP security provider; it only forwards either constructor's
 * arguments to the shared base class.
 */
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory
{
	sealed class SecurityProvider : LdapSecurityProviderBase
	{
		public SecurityProvider(LdapSettings settings, SearchFacilityBase facility) : base(settings, facility)
		{
		}

		public SecurityProvider(LdapSettings settings, ILdapProvider ldapProvider) : base(settings, ldapProvider)
		{
		}
	}
}
