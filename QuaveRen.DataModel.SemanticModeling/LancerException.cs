/*
 * Base exception for this library's errors; SerializationException derives from it, and the
 * serialization manager throws it when no surrogate is registered for a name or type.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling
{
	[Serializable]
	public class LancerException : Exception
	{
		public LancerException()
		{
		}

		public LancerException(string message) : base(message)
		{
		}

		public LancerException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected LancerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
