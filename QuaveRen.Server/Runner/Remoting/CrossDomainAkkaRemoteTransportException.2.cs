namespace QuaveRen.Server.Runner.Remoting
{
    using System;
    using System.Runtime.Serialization;
    using Akka.Remote;

    /// <summary>
    /// Serializable copy of an Akka remote transport exception that can cross application domains.
    /// </summary>
    [Serializable]
    public class CrossDomainAkkaRemoteTransportException : Exception, ISerializable
    {
        /// <summary>
        /// Plain strings are stored instead of the Akka exception, so the receiving domain does not
        /// need to load Akka types to deserialize it.
        /// </summary>
        private string _message;

        private string _stackTrace;

        private string _source;

        /// <summary>
        /// Return message
        /// </summary>
        public override string Message
        {
            get
            {
                return _message;
            }
        }

        /// <summary>
        /// Return stack trace
        /// </summary>
        public override string StackTrace
        {
            get
            {
                return _stackTrace;
            }
        }

        /// <summary>
        /// Return source that cause the exception
        /// </summary>
        public override string Source
        {
            get
            {
                return _source;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ex">RemoteTransportException exception</param>
        public CrossDomainAkkaRemoteTransportException(RemoteTransportException ex)
            : this(ex.Message, ex.StackTrace, ex.Source)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="stack">Stack trace</param>
        /// <param name="source">Source that cause the exception</param>
        protected CrossDomainAkkaRemoteTransportException(string message, string stack, string source)
              : base()
        {
            _message = message;
            _stackTrace = stack;
            _source = source;
        }

        /// <summary>
        /// The three overridden values are written under their own keys; the serialization
        /// constructor must read the same keys.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base exception fields are not written; only message, stack trace and source survive
            // the crossing.
            info.AddValue("message", Message);
            info.AddValue("stackTrace", StackTrace);
            info.AddValue("source", Source);
        }

        /// <summary>
        /// Constructor for serializable.
        /// </summary>
        /// <param name="info">Serializable info</param>
        /// <param name="context">Streaming context</param>
        protected CrossDomainAkkaRemoteTransportException(SerializationInfo info, StreamingContext context)
            : this(
                (string)info.GetValue("message", typeof(string)),
                (string)info.GetValue("stackTrace", typeof(string)),
                (string)info.GetValue("source", typeof(string)))
        {
        }
    }
}
