using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Represents repsonce containing resource policies.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class PolicyResult : Result
    {
        /// <summary>
        /// Gets or sets a set of resource policies.
        /// </summary>
        [DataMember]
        public Policy[] Policies { get; set; }
    }
}
