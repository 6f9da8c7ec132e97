#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    /// <summary>
    /// Represents a resource returned by a server request.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public sealed class RequestResource
    {
        /// <summary>
        /// Gets or sets the resource ID.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this resource is the primary requested resource.
        /// </summary>
        [DataMember]
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Gets or sets the final MIME type.
        /// </summary>
        [DataMember]
        public string MIMEType { get; set; }
    }
}
