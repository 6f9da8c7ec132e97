using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Represents a result of retireving the policy history.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class PolicyHistoryResult : Result
    {
        /// <summary>
        /// Gets or sets the requested history.
        /// </summary>
        [DataMember]
        public PolicyHistoryEntry[] History { get; set; }
    }
}
