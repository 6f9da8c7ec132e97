/*
 * Defines a sealed, serializable exception that carries only a message and an optional inner
 * exception, with no fields of its own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server
{
    [Serializable]
    public sealed class InformationException : Exception
    {
        public InformationException(string message)
            : base(message)
        {
        }

        public InformationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization finds this constructor by its (SerializationInfo, StreamingContext)
        /// signature through reflection, so internal access is enough, and the base restores
        /// message and inner exception.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2229:ImplementSerializationConstructors")]
        internal InformationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
