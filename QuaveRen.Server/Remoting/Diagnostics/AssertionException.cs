/*
 * Serializable exception with the standard four constructors, including the protected
 * serialization one; DiagAssert.RecordThat throws it, with no message, to stop a test once a
 * failure is recorded.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [Serializable]
    internal class AssertionException : Exception
    {
        public AssertionException()
        {
        }

        public AssertionException(string message) : base(message)
        {
        }

        public AssertionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected AssertionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
