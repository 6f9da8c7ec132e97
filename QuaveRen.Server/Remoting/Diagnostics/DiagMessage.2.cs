using System;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Message for translation on the client side.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class DiagMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DiagMessage"/> with the <paramref name="messageKey"/> and <paramref name="data"/>.
        /// </summary>
        /// <param name="messageKey">Message key</param>
        /// <param name="data">Data</param>
        public DiagMessage(string messageKey, params object[] data)
        {
            // Data is kept exactly as passed. Calling with no extra arguments gives an empty
            // array, not null.
            MessageKey = messageKey;
            Data = data;
        }

        /// <summary>
        /// Message key.
        /// </summary>
        [DataMember]
        public string MessageKey { get; private set; }

        /// <summary>
        /// Data.
        /// </summary>
        [DataMember]
        public object[] Data { get; set; }

        /// <summary>
        /// Creates new message.
        /// </summary>
        /// <param name="messageKey">Message key</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Created message</returns>
        public static DiagMessage Create(string messageKey, params object[] parameters)
        {
            return new DiagMessage(messageKey, parameters);
        }

        private bool Equals(DiagMessage other)
        {
            // The comparison is by key and by the data items in order. Data must not be null here,
            // or SequenceEqual throws.
            return string.Equals(MessageKey, other.MessageKey) && Data.SequenceEqual(other.Data);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return obj is DiagMessage && Equals((DiagMessage)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Overflow is expected in the multiply, so unchecked stops it throwing.
            unchecked
            {
                // Example: key hash k with data (a, b) gives ((k*397)^a)*397^b. Null items are
                // skipped, so they do not change the hash.
                var result = MessageKey != null ? MessageKey.GetHashCode() : 0;
                if (Data != null)
                {
                    foreach (var obj in Data)
                    {
                        if (obj != null)
                        {
                            result = (result*397) ^ obj.GetHashCode();
                        }
                    }
                }

                return result;
            }
        }
    }
}
