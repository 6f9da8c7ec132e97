using System;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
	/// <summary>
	/// Helper class used to carry provider-specific exceptions.
	/// </summary>
	public sealed class ProviderException : Exception 
	{
		/// <summary>
		/// Creates a new instance of the <see cref="ProviderException"/> class.
		/// </summary>
		/// <param name="message"></param>
		public ProviderException(string message):base(message){}

		/// <summary>
		/// Creates a new instance of the <see cref="ProviderException"/> class.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public ProviderException(string message, Exception innerException):base(message, innerException){}
	}
}
