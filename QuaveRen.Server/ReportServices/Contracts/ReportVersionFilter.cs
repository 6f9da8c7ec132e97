/*
 * Sealed filter that narrows descriptions to those of one ReportId.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public sealed class ReportVersionFilter : DescriptionFilter
    {
        [DataMember]
        public string ReportId { get; set; }
    }
}
