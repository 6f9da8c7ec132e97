using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a temporary item description.
    /// </summary>
    /// <remarks>The class is used for transferring a temporary item description between a client and a server.</remarks>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class TemporaryItemDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets a primary id.
        /// </summary>
        [DataMember]
        public string PrimaryId { get; set; }

        /// <summary>
        /// Gets or sets a user.
        /// </summary>
        [DataMember]
        public string User { get; set; }

        /// <summary>
        /// Gets or sets a monikr key that is used to resolve the resource MimeType from the XMLCONFIGURATION.
        /// </summary>
        [DataMember]
        public string MIMEType { get; set; }

        /// <summary>
        /// Gets or sets an expiration date.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
    }
}
