namespace Novell.Directory.Ldap.Events
{
	
	/// <summary> Enumerates event types supported by JLdap.
	/// 
	/// </summary>
	public enum EventClassifiers
	{
		/// <summary> Event type has not been specified.</summary>
		CLASSIFICATION_UNKNOWN = - 1,
		/// <summary> Identifies LDAP Persistent Search events.</summary>
		CLASSIFICATION_LDAP_PSEARCH = 0,
		/// <summary> Identifies eDirectory events.</summary>
		CLASSIFICATION_EDIR_EVENT = 1
	}
}
