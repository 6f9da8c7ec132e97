using System;
#if !__MOBILE__
using System.Runtime.Serialization;
#endif

namespace QuaveRen.Server
{
	/// <summary>
	/// Thrown when information requested by client is temporarily unavailable.
	/// </summary>
	[Serializable]
	public sealed class InformationException : Exception
	{
		/// <summary>
		/// Creates new instance class.
		/// </summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		public InformationException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Creates new instance class.
		/// </summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public InformationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

#if !__MOBILE__
		/// <summary>
		/// Creates new instance class.
		/// </summary>
		/// <param name="info">The serialization info.</param>
		/// <param name="context">SerializationContext.</param>
		internal InformationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
#endif
	}
}
