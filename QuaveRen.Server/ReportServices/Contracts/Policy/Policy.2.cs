/*
 * Describes a policy on a target item: id, name, creation and change stamps, a schedule, a
 * distribution method, a cache policy and a journal entry template. It also carries a PolicyType
 * and the id of a shared policy template. PolicyResult returns these in an array.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class Policy
    {
        [DataMember]
        public string Id { get; set; }
        
        [DataMember]
        public string TargetId { get; set; }
        
        [DataMember]
        public string Name { get; set; }
        
        [DataMember]
        public DateTime CreationDate { get; set; }
        
        [DataMember]
        public string CreatedBy { get; set; }
        
        [DataMember]
        public DateTime ModifiedDate { get; set; }
        
        [DataMember]
        public string ModifiedBy { get; set; }
        
        [DataMember]
        public Schedule Schedule { get; set; }

        [DataMember]
        public DistributionMethod Distribution { get; set; }

        [DataMember]
        public CachePolicy CachePolicy { get; set; }

        [DataMember]
        public JournalEntryTemplate JournalEntry { get; set; }

        [DataMember]
        public PolicyType PolicyType { get; set; }

        /// <summary>
        /// Id of a shared policy template; null unless set.
        /// </summary>
        [DataMember]
        public string SharedPolicyTemplateId { get; set; }
    }
}
