/*
 * KnownType lets DataContractSerializer accept a ReportVersionFilter wherever a DescriptionFilter
 * member is declared. Without it, sending the subclass fails during serialization.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [KnownType(typeof(ReportVersionFilter))]
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class DescriptionFilter
    {
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class ReportVersionFilter : DescriptionFilter
    {
        [DataMember]
        public string ReportId { get; set; }
    }
}
