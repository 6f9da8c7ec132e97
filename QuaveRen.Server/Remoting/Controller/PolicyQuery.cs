/*
 * Defines the data-contract messages for policy queries and their results, all in one XML
 * namespace. Every query type derives from the empty PolicyQuery base. The KnownType list on that
 * base is what lets a member typed as PolicyQuery carry one of the listed subtypes, so a new query
 * type has to be added there as well. Result types derive from PolicyQueryResult, and each adds
 * only its own payload.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Holds no data: the receiver tells queries apart only by their runtime subtype.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    [KnownType(typeof(PolicyComparsionQuery))]
    [KnownType(typeof(PolicyInstanceQuery))]
    [KnownType(typeof(TargetPolicyQuery))]
    [KnownType(typeof(PolicyHistoryQuery))]
    [KnownType(typeof(TemplatePolicyQuery))]
    [KnownType(typeof(TemplatePolicyCountQuery))]
    public class PolicyQuery
    {
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyCountQueryResult : PolicyQueryResult
    {
        /// <summary>
        /// IsRequired means deserialization fails when the element is absent, so a zero count must
        /// still be sent.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Count { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyHistoryEntry
    {
        [DataMember(IsRequired = true)]
        public Guid PolicyId { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        [DataMember]
        public string TargetId { get; set; }

        [DataMember]
        public bool IsExpired { get; set; }

        [DataMember]
        public JournalEntry JournalEntry { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyHistoryQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public string TargetId { get; set; }

        /// <summary>
        /// Not required, unlike TargetId, so this may be null after deserialization.
        /// </summary>
        [DataMember]
        public string[] PolicyIds { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyHistoryQueryResult : PolicyQueryResult
    {
        /// <summary>
        /// Required, but an empty array still satisfies the requirement.
        /// </summary>
        [DataMember(IsRequired = true)]
        public PolicyHistoryEntry[] History { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyInstanceQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public Guid Id { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyInstanceQueryResult : PolicyQueryResult
    {
        [DataMember(IsRequired = true)]
        public Policy Instance { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class TargetPolicyQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public string TargetId { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class TemplatePolicyCountQuery : PolicyQuery
    {
        /// <summary>
        /// Has the same shape as TemplatePolicyQuery, so only the contract type name tells a count
        /// request from a list request.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string TemplateId { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class TemplatePolicyQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public string TemplateId { get; set; }
    }
}
