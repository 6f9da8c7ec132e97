/*
 * Result carrying an array of policy history entries plus the base authentication flag and error.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class PolicyHistoryResult : Result
    {
        [DataMember]
        public PolicyHistoryEntry [] History { get; set; }
    }
}
