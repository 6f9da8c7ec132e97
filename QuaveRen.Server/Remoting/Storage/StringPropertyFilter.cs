/*
 * Describes, as a serializable storage contract, a filter that picks items by comparing one named
 * string property with a value through a chosen function.
 */
#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    /// <summary>
    /// Matches items whose string property compares to a value by the given function.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class StringPropertyFilter : Filter
    {
        /// <summary>
        /// IsRequired makes deserialization fail when the member is missing from the message.
        /// </summary>
        [DataMember(IsRequired = true)]
        public StringFilterFunction Function { get; set; }

        [DataMember(IsRequired = true)]
        public string PropertyName { get; set; }

        [DataMember(IsRequired = true)]
        public string Value { get; set; }
    }

    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public enum StringFilterFunction
    {
        /// <summary>
        /// Equals is the only member and, as the zero value, also the default function.
        /// </summary>
        [EnumMember] Equals
    }
}
