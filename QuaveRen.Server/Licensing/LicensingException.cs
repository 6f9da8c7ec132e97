using System;
#if !__MOBILE__
using System.Runtime.Serialization;
#endif

namespace QuaveRen.Server.Licensing
{
	/// <summary>
	/// Represents a generic licensing error.
	/// </summary>
	[Serializable]
	public class LicensingException : Exception
	{
		/// <summary>
		/// Creates an instance of <see cref="LicensingException"/> class.
		/// </summary>
		/// <param name="message"></param>
		public LicensingException(string message) : base(message)
		{
		}

		/// <summary>
		/// Creates an instance of <see cref="LicensingException"/> class.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public LicensingException(string message, Exception innerException) : base(message, innerException)
		{
		}

#if !__MOBILE__
		/// <summary>
		/// Creates an instance of <see cref="LicensingException"/> class.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected LicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
#endif
	}

}
