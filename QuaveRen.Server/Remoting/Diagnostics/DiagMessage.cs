/*
 * Serializable diagnostic message made of a key and a data array. Two messages are equal when the
 * keys match and the data items match in order, which is how the service merges categories that
 * share a name.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class DiagMessage
    {
        public DiagMessage(string messageKey, params object[] data)
        {
            MessageKey = messageKey;
            Data = data;
        }

        [DataMember]
        public string MessageKey { get; private set; }

        [DataMember]
        public object[] Data { get; set; }

        public static DiagMessage Create(string messageKey, params object[] parameters)
        {
            return new DiagMessage(messageKey, parameters);
        }

        private bool Equals(DiagMessage other)
        {
            return string.Equals(MessageKey, other.MessageKey) && Data.SequenceEqual(other.Data);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Only another DiagMessage can be equal; the typed Equals does the actual comparison.
            return obj is DiagMessage && Equals((DiagMessage) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (MessageKey != null ? MessageKey.GetHashCode() : 0);
                if (Data != null)
                {
                    foreach (var o in Data)
                    {
                        if (o != null)
                        {
                            // Null data items are skipped rather than mixed in. Example: key hash
                            // h and data [x] give h*397 ^ x.GetHashCode(); unchecked lets the
                            // product wrap instead of overflowing.
                            hashCode = (hashCode*397) ^ o.GetHashCode();
                        }
                    }
                }
                return hashCode;
            }
        }
    }
}
