using System;

namespace Novell.Directory.Ldap
{	
	
	/// <summary>
	/// Pluggable authentication handler conforming to the LdapReferralHandler
	/// interface. This is intended to allow automatic binding to referred hosts
	/// on search result references.
	/// Returns the <code>LdapAuthProvider</code> instance to use when
	/// authenticating to the specified host and port.
	/// </summary>
	public interface LdapAuthHandler : LdapReferralHandler
	{
		
		/// <summary>
		/// Indicates what authentication to use when binding to
		/// the host and port.
		/// </summary>
		/// <param name="host">
		/// The host in reference
		/// </param>
		/// <param name="port">
		/// The port of host in reference
		/// </param>
		/// <returns>
		/// An authentication provider used in binding, or null.
		/// </returns>
		LdapAuthProvider getAuthProvider(String host, int port);
	}
}
