/*
 * One history row for a policy: the policy id, name and target, an expiry flag, and the journal
 * entry it holds.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class PolicyHistoryEntry
    {
        /// <summary>
        /// IsRequired, so deserialization fails when PolicyId is absent.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PolicyId { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        [DataMember]
        public string TargetId { get; set; }

        [DataMember]
        public bool IsExpired { get; set; }

        [DataMember]
        public JournalEntry JournalEntry { get; set; }
    }
}
