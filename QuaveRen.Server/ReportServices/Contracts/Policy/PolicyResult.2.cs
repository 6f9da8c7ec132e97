/*
 * Result carrying an array of Policy objects plus the base authentication flag and error.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class PolicyResult : Result
    {
        [DataMember]
        public Policy[] Policies { get; set; }
    }
}
