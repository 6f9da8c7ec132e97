/*
 * Item description for a stored resource. IsRequired makes deserialization fail when the MIMEType
 * element is absent, although null is still allowed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ResourceDescription : ItemDescription
    {
        public ResourceDescription() {}
        /// <summary>
        /// The MIME type of resource.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string MIMEType { get; set; }
    }
}
