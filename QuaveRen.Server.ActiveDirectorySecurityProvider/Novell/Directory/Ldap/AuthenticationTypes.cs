namespace Novell.Directory.Ldap
{	
	/// <summary>
	///  Specifies the types of authentication used by the
	///  <code>LdapConnection</code> object.
	///  
	/// Per <A href="http://www.faqs.org/rfcs/rfc1823.html">RFC 1823</A>, defines
	/// an enumeration representing the <code>AuthenticationTypes</code>,
	/// which control authentication of client to directory server,
	/// privacy of data, data trust relationships, and use of directory
	/// server controls.
	/// 
	/// Defined values in enumerations are as per DirectoryServices Namespace
	/// for ADSI Authentication Types.
	/// </summary>
    public enum AuthenticationTypes
    {
		/// <summary>
		/// Specifies an anonymous authentication.
		/// </summary>
        Anonymous = 16, // 0x00000010, 
		/// <summary>
		/// Specifies delegation authentication, which is supported only on Windows 2000 or later.
		/// It is stronger than <code>ServerBind</code>.
		/// Defines the same binding security as <code>ServerBind</code>and additionally
		/// includes the server process obtaining ticket granting tickets
		/// from this client credential.  The client must be
		/// connected to a Windows 2000-based server.
		/// If the pre-windows 2000 compatibility mode is enabled on the server, then
		/// use of this option will result in an error.
		/// If we haven't yet bound to Windows 2000, ther is an implicit call to verifyServerIdentity
		/// which was the old behaviour of this option. In addition to <code>ServerBind</code>, it
		///6. requests that the server grant-ticket-granting-tickets to this process so the
		/// 7. server can act on this client's behalf. Clients must be connected to a W2K server.
		/// 8. If pre-W2K compatibity is mode is enabled on the server, then using this option
		/// 9. will produce an error.  If no W2K server has been contacted prior to binding with this
		/// 10. option, there is an implicit call to verifyServerIdentity.
		/// </summary>
		Delegation	= 256, // 0x00000100, 
		/// <summary>
		/// Specifies encryption by using the ASN.1 encryption service levels.
		/// Either the dataEncryption or the encryption flag can be used to designate
		/// the privacy protection desired.
		/// Either the <code>DataEncryption</code> or the <code>Encryption</code> flag can be used to
		/// designate the privacy protection desired.  If this type is set, user credentials
		/// are encrypted when passed to the server.
		/// </summary>
		Encryption		= 2, // 0x00000002, 
		/// <summary>
		/// Specifies that a fast bind will be performed.
		/// Marginal performance gain using this option when the response
		/// from the server - e.g. the success or failure of the bind - is not required.
		/// When this option is used, and there is an error condition
		/// the error will be returned when the next request is issued.
		/// </summary>
		FastBind		= 32, // 0x00000020, 
		/// <summary>
		/// Specifies a simple (plaintext) authentication.
		/// Anonymous, information passed to server in clear text.
		/// </summary>
		None		= 0, // 0x00000000,
		/// <summary>
		/// Specifies that bind to read-only domain controllers will be performed.
		/// Defines ReadonlyServer binding.  Directory updates will not
		/// be allowed on this connection.
		/// </summary>
		ReadonlyServer	= 4, // 0x00000004, 
		/// <summary>
		/// Specifies that use of an encrypted connection is required.
		/// Seals and encrypts data passed to the server. Integrity checking is performed.
		/// Unwilling to perforn plaintext authentication.
		/// </summary>
		Sealing		= 128, // 0x00000080, 
		/// <summary>
		/// Specifies that secure authentication be used.
		/// Session encryption and authentication.
		/// Defines secure authentication to a directory server
		/// </summary>
		Secure		= 1, // 0x00000001, 
		/// <summary>
		/// Specifies that the Secure Sockets Layer (SSL) protocol
		/// will be used to communicate with the directory server.
		/// </summary>
		SecureSocketsLayer	= 2, // 0x00000002, 
		/// <summary>
		/// Specifies that bind to directory servers will be performed.
		/// Defines identification by a server to other remote host.
		/// </summary>
		ServerBind	= 512, // 0x00000200, 
		/// <summary>
		/// Specifies that secure authentication and data integrity be used.
		/// Checks data integrity to detect modification by third parties.
		/// </summary>
        Signing = 64 // 0x00000040
    };
}
