namespace Novell.Directory.Ldap.Events
{
	/// <summary> Enumerates types of LDAP Persistent Search events supported by JLdap.
	/// 
	/// </summary>
	public enum LdapEventType
	{
		/// <summary> LDAP Persistent Search event type has not been specified.</summary>
		TYPE_UNKNOWN = - 1,
		/// <summary> Specifies LDAP Persistent Search events of the add type.</summary>
		LDAP_PSEARCH_ADD = 1,
		/// <summary> Specifies LDAP Persistent Search events of the delete type.</summary>
		LDAP_PSEARCH_DELETE = 2,
		/// <summary> Specifies LDAP Persistent Search events of the modify type.</summary>
		LDAP_PSEARCH_MODIFY = 4,
		/// <summary> Specifies LDAP Persistent Search events of the modifyDN type.</summary>
		LDAP_PSEARCH_MODDN = 8,
		/// <summary> Specifies LDAP Persistent Search events of any type.</summary>
		LDAP_PSEARCH_ANY = 15
	}
}
