using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a SMDL resource or image description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ResourceDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets mime type for resource.
        /// </summary>
        /// <value>The type of the mime.</value>
        [DataMember(IsRequired = true)]
        public string MIMEType { get; set; }
    }
}
