namespace Novell.Directory.Ldap.Events.Edir
{
	
	/// <summary> Enumerates supported eDirectory debug event parameter types.
	/// 
	/// </summary>
	public enum DebugParameterType
	{
		/// <summary> Numeric ID for objects.</summary>
		ENTRYID = 1,
		/// <summary> NULL-terminated unicode string (UCS2), with one unicode character included for
		/// NULL.
		/// </summary>
		STRING = 2,
		/// <summary> Array of bytes, whose leading bytes specify length.</summary>
		BINARY = 3,
		/// <summary> Signed integer, decimal by default.</summary>
		INTEGER = 4,
		/// <summary> 64-bit IPv4 address, expressed in string format.</summary>
		ADDRESS = 5,
		/// <summary> 64-bit partition replica timestamp.</summary>
		TIMESTAMP = 6,
        /// <summary>
        /// Last parameter type; the values run from 1 to 7 with no zero, so a default value of this
        /// enum is not a valid member.
        /// </summary>
        TIMEVECTOR = 7
	}
}
