/*
 * Stands in for an Akka.NET RemoteTransportException with an exception that holds only the
 * message, stack trace and source as strings. This lets it be serialized across app domains
 * without the Akka exception type. The overridden properties return these stored strings. The
 * serialization constructor reads the same three keys that GetObjectData writes and passes them
 * through the protected constructor.
 */
using System;
using Akka.Remote;

namespace QuaveRen.Server.Runner.Remoting
{
    [Serializable]
    public class CrossDomainAkkaRemoteTransportException : Exception, System.Runtime.Serialization.ISerializable
    {
        private string _message;
        private string _stackTrace;
        private string _source;
        public override string Message { get { return _message; } }
        public override string StackTrace { get { return _stackTrace; } }
        public override string Source { get { return _source; } }

        public CrossDomainAkkaRemoteTransportException(RemoteTransportException ex)
            : this(ex.Message, ex.StackTrace, ex.Source)
        {
        }

        protected CrossDomainAkkaRemoteTransportException(string message, string stack, string source)
        {
            _message = message;
            _stackTrace = stack;
            _source = source;
        }

        void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // These key names must match those read by the serialization constructor. A mismatch
            // makes GetValue fail during deserialization.
            info.AddValue("message", Message);
            info.AddValue("stackTrace", StackTrace);
            info.AddValue("source", Source);
        }

        protected CrossDomainAkkaRemoteTransportException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : this((string) info.GetValue("message", typeof(string)),
                (string) info.GetValue("stackTrace", typeof(string)),
                (string) info.GetValue("source", typeof (string))
            )
        {
        }
    }

}
