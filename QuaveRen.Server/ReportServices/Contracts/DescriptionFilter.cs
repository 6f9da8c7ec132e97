/*
 * Empty data-contract base for filters; its KnownType lets a ReportVersionFilter be sent wherever
 * this base is declared.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    [KnownType(typeof(ReportVersionFilter))]
    public class DescriptionFilter
    {
    }
}
