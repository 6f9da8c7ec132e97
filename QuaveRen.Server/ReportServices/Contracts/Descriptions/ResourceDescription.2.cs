/*
 * Describes a stored resource; MIMEType is IsRequired, so deserializing data without it fails.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ResourceDescription:ItemDescription
    {
        [DataMember(IsRequired = true)]
        public string MIMEType { get; set; }
    }
}
