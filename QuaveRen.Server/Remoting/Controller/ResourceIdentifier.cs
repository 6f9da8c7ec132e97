#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Describes a resource.
    /// </summary>
    /// <remarks>
    /// For standard types, the value is report ID.
    /// For custom types, the value is key.
    /// </remarks>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class ResourceIdentifier
    {
        /// <summary>
        /// The value is mandatory: null or empty throws ArgumentNullException. Per the class
        /// remarks it holds a report ID for standard types and a key for custom types, and the type
        /// is stored unchecked.
        /// </summary>
        public ResourceIdentifier(ResourceType type, string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException("value");

            Type = type;
            Value = value;
        }

        #region Public properties

        /// <summary>
        /// Gets or sets resource type.
        /// </summary>
        [DataMember]
        public ResourceType Type { get; set; }

        /// <summary>
        /// Gets or sets the resource identifier value.
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        #endregion  Public properties
    }
}
