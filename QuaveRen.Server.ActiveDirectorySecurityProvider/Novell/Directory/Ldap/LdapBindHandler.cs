using System;

namespace Novell.Directory.Ldap
{		
	/// <summary>
	/// Pluggable authentication handler conforming to the LdapReferralHandler
	/// interface. This is intended to allow automatic binding to referred hosts
	/// on search result references.
	/// </summary>
	public interface LdapBindHandler:LdapReferralHandler
	{
		/// <summary>
		/// Indicates the connection to bind to.
		/// this method returns the connection to use for binding.
		/// </summary>
		/// <param name="ldapurl">the referral being processed in url form
		/// </param>
		/// <param name="conn">the connection that the referral came from
		/// </param>
		/// <returns>the connection to use in binding or null
		/// </returns>
		LdapConnection Bind(String[] ldapurl, LdapConnection conn);
	}
}
