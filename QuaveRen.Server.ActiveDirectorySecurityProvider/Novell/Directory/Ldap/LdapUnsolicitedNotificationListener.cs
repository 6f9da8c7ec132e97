namespace Novell.Directory.Ldap
{
	/// <summary> This interface must be implemented to handle all Unsolicited Notifications
	/// sent from a given connection
	/// </summary>
	public interface LdapUnsolicitedNotificationListener
	{
		/// <summary> This method is called when a Unsolicited Notification is received on
		/// the specified connection
		/// </summary>
		/// <param name="msg">Represents the LDAPExtendedResponse object in the unsolicited
		/// notification.You can use the information in the message
		/// to create custom behavior when a notification is received
		/// </param>
		void  messageReceived(LdapExtendedResponse msg);
	}
}
