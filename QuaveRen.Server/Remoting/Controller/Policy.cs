/*
 * Serializable policy record bound to a target by TargetId, with creation and modification audit
 * fields and a PolicyType naming its kind. It holds optional Schedule, Distribution, CachePolicy
 * and JournalEntry parts; CreateCachePolicy fills only CachePolicy with PolicyType.Cache, and
 * GetReportSchedules selects by PolicyType alone.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Policy
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// IsRequired = false lets a message omit ParentId, which then stays null.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string ParentId { get; set; }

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

        [DataMember]
        public string SharedPolicyTemplateId { get; set; }
    }
}
