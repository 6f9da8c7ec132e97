namespace QuaveRen.Server.Runner.Remoting
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// Helper class to transfer exceptions across appdomains.
    /// This is done through placing the original exception instance in another exception and 
    /// making sure this wrapper exception is deserializable in a partially trusted appdomain.
    /// Exceptions cannot be serialized in a partially trusted appdomain without special care, 
    /// notibly due to their Data property having a generic parameter.
    /// </summary>
    [Serializable]
    internal class CrossAppDomainExceptionWrapper : Exception
    {
        /// <summary>
        /// Gets the wrapped exception. Read-only.
        /// </summary>
        public Exception WrappedException { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CrossAppDomainExceptionWrapper"/> class. 
        /// Constructor.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Exception"/> to wrap.</param>
        /// <exception cref="ArgumentNullException"><paramref name="e"/> is <see langword="null"/>.</exception>
        public CrossAppDomainExceptionWrapper(Exception e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            this.WrappedException = e;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CrossAppDomainExceptionWrapper"/> class. 
        /// Constructor.
        /// </summary>
        /// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="StreamingContext"/>) for this serialization.</param>
        protected CrossAppDomainExceptionWrapper(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The base constructor restores the wrapper's own message and stack first. The wrapped
            // exception is then rebuilt from the opaque byte array stored under
            // "wrappedException".
            var bytes = (byte[])info.GetValue("wrappedException", typeof(byte[]));
            this.WrappedException = (Exception)new BinaryFormatter().Deserialize(new MemoryStream(bytes));
        }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The <paramref name="info"/> parameter is a null reference (Nothing in Visual Basic).
        /// </exception>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The key must match the one read by the deserialization constructor. The wrapped
            // exception, and everything it references, must be binary-serializable, or serializing
            // the wrapper throws.
            using (var memory = new MemoryStream())
            {
                new BinaryFormatter().Serialize(memory, this.WrappedException);
                info.AddValue("wrappedException", memory.ToArray(), typeof(byte[]));
                base.GetObjectData(info, context);
            }
        }

        /// <summary>
        /// Determines whether or not the exception type is one that needs to be
        /// wrapped before sending it from the runner.
        /// </summary>
        /// <param name="e">The exception in question.</param>
        /// <returns>A value indicating whether or not the exception needs to be
        /// wrapped before sending it from the runner.</returns>
        public static bool NeedToWrap(Exception e)
        {
            // This walks the whole InnerException chain, so a Win32Exception at any depth requires
            // wrapping. A null input returns false.
            while (e != null)
            {
                if (e is Win32Exception)
                    return true;
                e = e.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Get the values of all wrapped exceptions.
        /// </summary>
        /// <returns>The values of all wrapped exceptions.</returns>
        public override string ToString()
        {
            // This appends the wrapped exception's own text, so its type, message and stack trace
            // appear in logs after the wrapper's.
            return base.ToString() + " ---> " + this.WrappedException;
        }
    }
}
