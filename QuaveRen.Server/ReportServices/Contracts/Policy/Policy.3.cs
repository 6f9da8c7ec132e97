using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Schedule, distribution, cache and journal settings attached to the item named by TargetId.
    /// ParentId and SharedPolicyTemplateId link the policy to a parent policy and a shared
    /// template.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Policy
    {
        /// <summary>
        /// No member is required, so absent values deserialize as null or default values.
        /// </summary>
        public Policy() { }
		
		/// <summary>
		/// The policy identifier.
		/// </summary>
		[DataMember]
		public string Id { get; set; }
		/// <summary>
		/// The identifier of the main object for the policy.
		/// </summary>
		[DataMember]
		public string TargetId { get; set; }
		/// <summary>
		/// The identifier of the parent policy.
		/// </summary>
		[DataMember]
		public string ParentId { get; set; }
		/// <summary>
		/// The policy name.
		/// </summary>
		[DataMember]
		public string Name { get; set; }
		/// <summary>
		/// The policy creation date and time.
		/// </summary>
		[DataMember]
		public DateTime CreationDate { get; set; }
		/// <summary>
		/// The creator name.
		/// </summary>
		[DataMember]
		public string CreatedBy { get; set; }
		/// <summary>
		/// The policy last modification date and time.
		/// </summary>
		[DataMember]
		public DateTime ModifiedDate { get; set; }
		/// <summary>
		/// The name of the user whoe modified the policy last.
		/// </summary>
		[DataMember]
		public string ModifiedBy { get; set; }
		/// <summary>
		/// The policy schedule.
		/// </summary>
		[DataMember]
		public Schedule Schedule { get; set; }
		/// <summary>
		/// The policy distribution method.
		/// </summary>
		[DataMember]
		public DistributionMethod Distribution { get; set; }
		/// <summary>
		/// The policy cache settings.
		/// </summary>
		[DataMember]
		public CachePolicy CachePolicy { get; set; }
		/// <summary>
		/// The policy journal settings.
		/// </summary>
		[DataMember]
		public JournalEntryTemplate JournalEntry { get; set; }
        /// <summary>
        /// Gets or sets a value identifying the policy type.
        /// </summary>
        [DataMember]
        public PolicyType PolicyType { get; set; }
        /// <summary>
        /// Gets or sets the identifier of the shared policy template.
        /// </summary>
        /// <value>
        /// The shared policy template identifier.
        /// </value>
        [DataMember]
        public string SharedPolicyTemplateId { get; set; }
    }
}
