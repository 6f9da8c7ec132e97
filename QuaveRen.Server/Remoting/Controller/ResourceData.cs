#region Using directives

using System;
using System.IO;
using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Container for the resource contents.
    /// </summary>
    [MessageContract]
    public class ResourceData
    {
        /// <summary>
        /// Both the identifier and the stream must be present; an empty identifier is rejected the
        /// same way as a null one. Type and Identifier travel as message headers marked
        /// MustUnderstand, so a receiver must process them, while the stream is the sole body
        /// member.
        /// </summary>
        public ResourceData(ResourceType type, string identifier, Stream value)
        {
            // String.IsNullOrEmpty covers both cases, so "" fails here with ArgumentNullException
            // rather than a distinct argument error.
            if (string.IsNullOrEmpty(identifier))
                throw new ArgumentNullException("identifier");

            if (value == null)
                throw new ArgumentNullException("value");

            Type = type;
            Identifier = identifier;
            Value = value;
        }

        #region Public properties

        /// <summary>
        /// Gets or sets resource type.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public ResourceType Type { get; set; }

        /// <summary>
        /// Gets or sets resource identifier.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Identifier { get; set; }

        /// <summary>
        /// Gets or sets resource contents.
        /// </summary>
        [MessageBodyMember]
        public Stream Value { get; set; }

        #endregion  Public properties
    }
}
