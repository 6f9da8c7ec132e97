/*
 * Result contract returning an item's policies, along with the authentication flag and Error
 * inherited from Result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyResult : Result
    {
        public PolicyResult() { }
        /// <summary>
        /// The item policies.
        /// </summary>
        [DataMember]
        public Policy[] Policies { get; set; }
    }
}
