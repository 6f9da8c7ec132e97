using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Represents an entry in the policy history journal.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class PolicyHistoryEntry
    {
        /// <summary>
        /// Gets or sets an id of the policy.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PolicyId { get; set; }

        /// <summary>
        /// Gets or sets the name of the policy.
        /// </summary>
        [DataMember]
        public string PolicyName { get; set; }

        /// <summary>
        /// Gets or sets a target resource id.
        /// </summary>
        /// <value>
        /// A target resource id.
        /// </value>
        [DataMember]
        public string TargetId { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether the policy exists.
        /// </summary>
        [DataMember]
        public bool IsExpired { get; set; }

        /// <summary>
        /// Gets or sets an entry.
        /// </summary>
        [DataMember]
        public JournalEntry JournalEntry { get; set; }
    }
}
