using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.Journal;


namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// PolicyId is required, and an entry without it fails to deserialize. The other members may be
    /// missing and take their defaults.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyHistoryEntry
    {
        public PolicyHistoryEntry() {}
        /// <summary>
        /// The policy identifier.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PolicyId { get; set; }
        /// <summary>
        /// The display name for the policy entry.
        /// </summary>
        [DataMember]
        public string PolicyName { get; set; }
        /// <summary>
        /// The id of the input item.
        /// </summary>
        [DataMember]
        public string TargetId { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance has expired.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has expired; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsExpired { get; set; }
        /// <summary>
        /// The journal entry.
        /// </summary>
        [DataMember]
        public JournalEntry JournalEntry { get; set; }
    }
}
