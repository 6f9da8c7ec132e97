using QuaveRen.Server.Caching;
using QuaveRen.Server.Scheduling;
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Represents a resource policy configuration.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class Policy
    {
        /// <summary>Gets or sets a unique policy id.</summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>Gets or sets associated resource id.</summary>
        [DataMember]
        public string TargetId { get; set; }

        /// <summary>
        /// Gets or sets a parent policy id.
        /// </summary>
        /// <remarks>Parent policy is another global policy (e.g. dashboard policy), which
        /// produced this policy (e.g. dashboard item policy) with its own set of parameters.</remarks>
        [DataMember]
        public string ParentId { get; set; }

        /// <summary>Gets or sets a policy name.</summary>
        [DataMember]
        public string Name { get; set; }

        /// <remarks>
        /// SQL Server supports dates between January 1, AD 1753, through December 31, AD 9999
        /// </remarks>

        /// <summary>Gets or sets creation date.</summary>
        [DataMember]
        public DateTime CreationDate { get; set; }

        /// <summary>Gets or sets created by user.</summary>
        [DataMember]
        public string CreatedBy { get; set; }

        /// <summary>Gets or sets last modification date.</summary>
        [DataMember]
        public DateTime ModifiedDate { get; set; }

        /// <summary>Gets or sets modified by user.</summary>
        [DataMember]
        public string ModifiedBy { get; set; }

        /// <summary>Gets or sets schedule definition.</summary>
        [DataMember]
        public Schedule Schedule { get; set; }

        /// <summary>Gets or sets distribution method.</summary>
        [DataMember]
        public DistributionMethod Distribution { get; set; }

        /// <summary>Gets or sets cache policy.</summary>
        [DataMember]
        public Storage.CachePolicy CachePolicy { get; set; }

        /// <summary>Gets or sets journal entry template.</summary>
        [DataMember]
        public JournalEntryTemplate JournalEntry { get; set; }

        /// <summary>Gets or sets policy type.</summary>
        [DataMember]
        public PolicyType PolicyType { get; set; }

        /// <summary>
        /// Gets or sets the id of a shared policy template.
        /// </summary>
        /// <remarks>The property is used to associate a policy with a template.</remarks>
        [DataMember]
        public string SharedPolicyTemplateId { get; set; }
    }
}
