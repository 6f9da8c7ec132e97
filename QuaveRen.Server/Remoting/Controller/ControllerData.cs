using System.Runtime.Serialization;
using QuaveRen.Server.Execution;
using System.Collections.Generic;
using System.ServiceModel;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Scheduling;
using System;

namespace QuaveRen.Server.Remoting.Controller
{
    #region Queries
    /// <summary>
    /// Requests data of certain type against a task of a job.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    [KnownType(typeof(JournalEntryDetailsQuery))]
    [KnownType(typeof(JournalEntryTaskFaultQuery))]
    [KnownType(typeof(JournalEntryJobQuery))]
    [KnownType(typeof(JournalEntryStatusQuery))]
    [KnownType(typeof(JournalEntryUriQuery))]
    public class JournalEntryQuery
    {
    }

    /// <summary>
    /// Requests the details.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryDetailsQuery : SingleJournalEntryQuery
    {
    }

    /// <summary>
    /// Requests the task's fault.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryTaskFaultQuery : SingleJournalEntryQuery
    {
    }

    /// <summary>
    /// Requests the task's primary url.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryUriQuery : SingleJournalEntryQuery
    {
    }

    /// <summary>
    /// Requests the task's status.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryStatusQuery : SingleJournalEntryQuery
    {
    }

    /// <summary>
    /// Requests the accession code job's.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryJobQuery : JournalEntryQuery
    {
        /// <summary>
        /// Not required, so a missing code deserializes as null.
        /// </summary>
        [DataMember]
        public string AccessionCode { get; set; }
    }

    /// <summary>
    /// Shared base for queries that address one journal entry by identifier. Its subclasses are
    /// registered on JournalEntryQuery, so a new subclass must be listed there too.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class SingleJournalEntryQuery : JournalEntryQuery
    {
        /// <summary>
        /// Required, so a message without an identifier is rejected during deserialization instead
        /// of binding to a default value.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid Id { get; set; }
    }
    #endregion

    #region Results
    /// <summary>
    /// Base for every journal query answer. When a value travels typed as this base, the serializer
    /// accepts only the five closed generic types listed here, so a new kind of result value needs
    /// its own KnownType entry.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    [KnownType(typeof(JournalEntryQueryValueResult<string>))]
    [KnownType(typeof(JournalEntryQueryValueResult<TaskFault>))]
    [KnownType(typeof(JournalEntryQueryValueResult<JournalEntryStatus>))]
    [KnownType(typeof(JournalEntryQueryValueResult<System.ServiceModel.ExceptionDetail>))]
    [KnownType(typeof(JournalEntryQueryValueResult<Job>))]
    public class JournalEntryQueryResult
    {
    }

    /// <summary>
    /// Returns a particular value as result.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver", Name = "JournalEntryQueryValueResultOf{0}")]
    public class JournalEntryQueryValueResult<TResult> : JournalEntryQueryResult
    {
        /// <summary>
        /// Required even for reference types: the member must appear in the message, though it may
        /// be sent as nil.
        /// </summary>
        [DataMember(IsRequired = true)]
        public TResult Value { get; set; }
    }
    #endregion

    #region Query components
    /// <summary>
    /// Contract form of a task result holding only a raw payload. It is distinct from
    /// Implementation.TaskResult, which ToHistoryItem casts to.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class TaskResult
    {
        /// <summary>
        /// Opaque bytes; this type does not interpret them.
        /// </summary>
        [DataMember]
        public byte[] Details{ get; set; }
    }

    /// <summary>
    /// Contains fault information regarding an error on a job's task.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public sealed class TaskFault : ITaskResult
    {
        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string[] ErrorData { get; set; }

        /// <summary>
        /// A public field, not a property; the data contract serializes it like the properties, so
        /// renaming it changes the wire name.
        /// </summary>
        [DataMember]
        public ExceptionDetail Details;
    }

    /// <summary>
    /// Contains data needed to filter the entries that should be returned from a
    /// journal.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryHandle
        {
        /// <summary>
        /// Gets or sets the unique journal identifier.
        /// </summary>
        /// <value>
        /// The unique journal identifier.
        /// </value>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the accession code.
        /// </summary>
        /// <value>
        /// The accession code.
        /// </value>
        [DataMember]
        public string AccessionCode { get; set; }
    }

    /// <summary>
    /// Represents a single journal entry.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntry
    {
        /// <summary>
        /// Gets or sets the unique journal identifier.
        /// </summary>
        /// <value>
        /// The unique journal identifier.
        /// </value>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the accession code.
        /// </summary>
        /// <value>
        /// The accession code.
        /// </value>
        [DataMember]
        public string AccessionCode { get; set; }

        [DataMember]
        public JournalEntryPriority Priority { get; set; }

        /// <summary>
        /// Gets or sets the job job status.
        /// </summary>
        /// <value>
        /// The job job status.
        /// </value>
        [DataMember]
        public JournalEntryStatus Status { get; set; }

        /// <summary>
        /// Gets or sets store exists behavior.
        /// </summary>
        /// <value>
        /// The store exists.
        /// </value>
        [DataMember]
        public MergePolicy MergePolicy { get; set; }

        /// <summary>
        /// Gets or sets the scheduled time.
        /// </summary>
        /// <value>
        /// The scheduled time.
        /// </value>
        [DataMember]
        public DateTime ScheduledTime { get; set; }
        
        /// <summary>
        /// Gets or sets the job.
        /// </summary>
        /// <value>
        /// The job.
        /// </value>
        [DataMember]
        public Job Job { get; set; }

        /// <summary>
        /// Gets or sets the status details.
        /// </summary>
        /// <value>
        /// The status details.
        /// </value>
        [DataMember]
        public byte[] Details { get; set; }
    }

    /// <summary>
    /// Describes a services job.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class Job
    {
        /// <summary>
        /// Gets or sets the tasks.
        /// </summary>
        /// <value>
        /// The tasks.
        /// </value>
        [DataMember]
        public Task[] Tasks { get; set; }
    }

    /// <summary>
    /// Describes a service task.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class Task
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Task" /> class.
        /// </summary>
        public Task()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Task" /> class.
        /// </summary>
        /// <param name="id">The service task identifier.</param>
        /// <param name="accessionCode">The job service accession code.</param>
        /// <param name="definition">Input data of specific type for Accession Code to create Service entity successfully.</param>
        /// <param name="authToken">The authentication token.</param>
        /// <exception cref="System.ArgumentNullException">accessionCode</exception>
        public Task(Guid id, string accessionCode, Dictionary<string, string> definition, string authToken)
        {
            // Empty codes are rejected too, reported as ArgumentNullException naming
            // accessionCode. The other arguments are stored unchecked, so a null definition is
            // accepted.
            if (string.IsNullOrEmpty(accessionCode))
            {
                throw new ArgumentNullException("accessionCode");
            }

            this.Id = id;
            this.AccessionCode = accessionCode;
            this.Definition = definition;
            this.AuthToken = authToken;
        }

        /// <summary>
        /// Gets the service task identifier.
        /// </summary>
        /// <value>
        /// The service task identifier.
        /// </value>
        [DataMember]
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the accession code.
        /// </summary>
        /// <value>
        /// The accession code.
        /// </value>
        [DataMember]
        public string AccessionCode { get; private set; }

        /// <summary>
        /// Gets the authentication token.
        /// </summary>
        /// <value>
        /// The authentication token.
        /// </value>
        [DataMember]
        public string AuthToken { get; private set; }

        /// <summary>
        /// Gets the definition.
        /// </summary>
        /// <value>
        /// The definition.
        /// </value>
        [DataMember]
        public IDictionary<string, string> Definition { get; set; }
    }

    /// <summary>
    /// Carries only the code, priority and job of a journal entry. There is no identifier, status
    /// or scheduled time here.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class JournalEntryTemplate
    {
        [DataMember]
        public string AccessionCode { get; set; }

        [DataMember]
        public JournalEntryPriority Priority { get; set; }

        /// <summary>
        /// ToReportSchedule reads this job to find render and print tasks.
        /// </summary>
        [DataMember]
        public Job Job { get; set; }
    }
    #endregion

    #region Policy
    /// <summary>
    /// Requests a policy of certain ID to be returned.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    [KnownType(typeof(PolicyInstanceQuery))]
    [KnownType(typeof(TargetPolicyQuery))]
    [KnownType(typeof(TemplatePolicyQuery))]
    [KnownType(typeof(TemplatePolicyCountQuery))]
    [KnownType(typeof(PolicyHistoryQuery))]
    [KnownType(typeof(PolicyComparsionQuery))]
    public class PolicyQuery
    {
    }

    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyInstanceQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public Guid Id { get; set; }
    }

    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class TemplatePolicyQuery : PolicyQuery
    {
        /// <summary>
        /// Required. The count query below carries the same single member, so the two are told
        /// apart only by their type.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string TemplateId { get; set; }
    }

    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class TemplatePolicyCountQuery : PolicyQuery
    {
        /// <summary>
        /// Same shape as TemplatePolicyQuery; only the type decides whether policies or a count is
        /// returned.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string TemplateId { get; set; }
    }

    /// <summary>
    /// Requests policy of certain target.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class TargetPolicyQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public string TargetId { get; set; }
    }

    /// <summary>
    /// Requests the history of the shedule
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyHistoryQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public string TargetId { get; set; }

        /// <summary>
        /// Optional, unlike TargetId; a missing array deserializes as null.
        /// </summary>
        [DataMember]
        public string[] PolicyIds { get; set; }
    }

    /// <summary>
    /// Requests a single policy.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyComparsionQuery : PolicyQuery
    {
        /// <summary>
        /// Required; the whole Policy graph travels with the query.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Policy Policy { get; set; }
    }
    #endregion

    #region Policy query result
    /// <summary>
    /// Serves as base type for policy related query results.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    [KnownType(typeof(PolicyInstanceQueryResult))]
    [KnownType(typeof(PolicyCollectionQueryResult))]
    [KnownType(typeof(PolicyHistoryQueryResult))]
    [KnownType(typeof(PolicyCountQueryResult))]
    public class PolicyQueryResult
    {
    }

    /// <summary>
    /// Returns retrieved policy.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyInstanceQueryResult : PolicyQueryResult
    {
        [DataMember(IsRequired = true)]
        public Policy Instance { get; set; }
    }

    /// <summary>
    /// Returns collection of policies.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyCollectionQueryResult : PolicyQueryResult
    {
        /// <summary>
        /// Required, yet the array itself may still be sent as nil.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Policy[] Collection { get; set; }
    }

    /// <summary>
    /// Contains collection of policies
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyHistoryQueryResult : PolicyQueryResult
    {
        [DataMember(IsRequired = true)]
        public PolicyHistoryEntry[] History { get; set; }
    }

    /// <summary>
    /// Contains count of policies
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyCountQueryResult : PolicyQueryResult
    {
        /// <summary>
        /// Required, so a result without the count fails deserialization instead of reading as
        /// zero.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Count { get; set; }
    }

    /// <summary>
    /// Contains data about a policy and its execution lifecycle.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class PolicyHistoryEntry
    {
        /// <summary>
        /// Required; ToHistoryItem turns it into the schedule id string.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid PolicyId { get; set; }

        [DataMember]
        public string PolicyName { get; set; }

        [DataMember]
        public string TargetId { get; set; }

        [DataMember]
        public bool IsExpired { get; set; }

        /// <summary>
        /// May be null. ToHistoryItem then derives no task, format, link or error from it.
        /// </summary>
        [DataMember]
        public JournalEntry JournalEntry { get; set; }
    }
    #endregion

    /// <summary>
    /// Represents service's general policy used for single scheduling.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/quaverenserver")]
    public class Policy
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Explicitly optional, which matches the DataMember default; an absent value deserializes
        /// as null.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string ParentId { get; set; }

        /// <summary>
        /// Becomes the schedule's ReportId unless the job holds a render task, whose ReportId
        /// replaces it.
        /// </summary>
        [DataMember]
        public string TargetId { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// ToReportSchedule converts this to UTC. A value of Unspecified kind is treated as local
        /// time there.
        /// </summary>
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
        /// Copied to ReportSchedule.TemplateId.
        /// </summary>
        [DataMember]
        public string SharedPolicyTemplateId { get; set; }
    }
}
