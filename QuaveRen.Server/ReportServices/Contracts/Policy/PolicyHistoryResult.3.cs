/*
 * Result contract that returns a policy's history entries. It also carries the authentication flag
 * and the Error that every Result has.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyHistoryResult : Result
    {
        public PolicyHistoryResult() { }
        /// <summary>
        /// The policy history entries.
        /// </summary>
        [DataMember]
        public PolicyHistoryEntry[] History { get; set; }
    }
}
