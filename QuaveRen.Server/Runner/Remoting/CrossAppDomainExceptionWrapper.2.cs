/*
 * An exception that carries another exception across serialization boundaries. GetObjectData
 * stores the wrapped exception as BinaryFormatter bytes, and the protected constructor restores
 * them. NeedToWrap decides whether wrapping is needed, and ToString shows both exceptions.
 */
namespace QuaveRen.Server.Runner.Remoting
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Permissions;
    using System.ServiceModel;

    [Serializable]
    internal class CrossAppDomainExceptionWrapper : Exception
    {
        #region Constructors and Destructors

        public CrossAppDomainExceptionWrapper(Exception e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            WrappedException = e;
        }

        // Windows uses ADInvalidOperationExceptionSurrogate to
        // prevent exceptions of missing types, but since mono
        // doesn't recognize any other exceptions besides the
        // four standard ones, SecurityException, SerializationException,
        // InvalidCastException, and TargetInvocationException,
        // we serialize the most general parts ourselves.
        [SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
        protected CrossAppDomainExceptionWrapper(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The "wrappedException" key must match the one written in GetObjectData.
            var bytes = (byte[])info.GetValue("wrappedException", typeof(byte[]));
            WrappedException = (Exception)new BinaryFormatter().Deserialize(new MemoryStream(bytes));
        }

        #endregion

        #region Public Properties

        public Exception WrappedException { get; private set; }

        #endregion

        #region Public Methods and Operators

        [SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            using (var stream = new MemoryStream())
            {
                // The wrapped exception and everything it references must be serializable by
                // BinaryFormatter, otherwise this throws SerializationException.
                new BinaryFormatter().Serialize(stream, WrappedException);
                info.AddValue("wrappedException", stream.ToArray(), typeof(byte[]));
                // The base data is added after the wrapped bytes, inside the using block, so the
                // MemoryStream is disposed only after ToArray has copied its contents.
                base.GetObjectData(info, context);
            }
        }

        /// <summary>
        /// Walks the InnerException chain. An IOException whose inner exception is a Win32Exception
        /// returns true, and a chain with no Win32Exception at any depth returns false, as does a
        /// null argument.
        /// </summary>
        public static bool NeedToWrap(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is Win32Exception)
                {
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            string str = base.ToString();
            // The wrapped exception's own ToString output is appended after the " ---> " marker.
            return str + " ---> " + WrappedException;
        }

        #endregion
    }
}
