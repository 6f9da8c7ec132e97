/*
 * A data contract carrying a field's name, value and read-only flag. The KnownType attributes list
 * the types Value may hold when serialized. Tooltip is not a data member.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls
{
    [KnownType(typeof(string))]
    [KnownType(typeof(bool))]
    [KnownType(typeof(System.Enum))]
    [DataContract]
    public sealed class FieldDescription
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public object Value { get; set; }
        [DataMember]
        public bool IsReadOnly { get; set; }
        public string Tooltip { get; set; }
    }
}
