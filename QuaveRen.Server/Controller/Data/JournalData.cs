/*
 * Maps a journal store onto an Entity Framework ObjectContext with five queryable entity sets:
 * jobs, job entries, job requests, tasks and task entries. Each entity class holds change-tracked
 * scalar columns, and every setter reports to the base change tracker before and after writing its
 * field. Each class also has navigation properties over named associations that link the records.
 * A Job owns JobEntries and Tasks, and a JobEntry owns JobRequests and TaskEntries. Each TaskEntry
 * also points at one Task. Internal Priority and Status properties wrap the byte columns as enums,
 * so callers and the tracker both see the byte column change.
 */
using System;
using System.ComponentModel;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;
using System.Xml.Serialization;
namespace QuaveRen.Server.Controller.Data
{
    #region Contexts
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public partial class JournalDataContext : ObjectContext
    {
        #region Constructors
    
        /// <summary>
        /// Initializes a new JournalDataContext object using the connection string found in the 'JournalDataContext' section of the application configuration file.
        /// </summary>
        public JournalDataContext() : base("name=JournalDataContext", "JournalDataContext")
        {
        }
    
        /// <summary>
        /// Initialize a new JournalDataContext object.
        /// </summary>
        public JournalDataContext(string connectionString) : base(connectionString, "JournalDataContext")
        {
        }
    
        /// <summary>
        /// Initialize a new JournalDataContext object.
        /// </summary>
        public JournalDataContext(EntityConnection connection) : base(connection, "JournalDataContext")
        {
        }
        
        #endregion
        #region ObjectSet Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Job> Jobs
        {
            get
            {
                // Built on first read and cached, so every later read on this context gets the
                // same ObjectSet. The name "Jobs" must match the entity set name that AddToJobs
                // passes to AddObject.
                if ((_Jobs == null))
                {
                    // CreateObjectSet resolves the "Jobs" set in the context's default container
                    // named by the constructors. A name that does not match the model fails here,
                    // on first access, not when the context is built.
                    _Jobs = base.CreateObjectSet<Job>("Jobs");
                }
                // Queries composed on this set run against this context, so entities they return
                // are tracked by it and share its identity map.
                return _Jobs;
            }
        }
        /// <summary>
        /// Stays null until Jobs is first read, and belongs to this context instance only.
        /// </summary>
        private ObjectSet<Job> _Jobs;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<JobEntry> JobEntries
        {
            get
            {
                // Same lazy pattern as Jobs: the set is created once per context and reused on
                // every later read.
                if ((_JobEntries == null))
                {
                    // "JobEntries" must match both the model's entity set name and the name
                    // AddToJobEntries passes to AddObject.
                    _JobEntries = base.CreateObjectSet<JobEntry>("JobEntries");
                }
                return _JobEntries;
            }
        }
        /// <summary>
        /// Null until JobEntries is first read on this context.
        /// </summary>
        private ObjectSet<JobEntry> _JobEntries;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<JobRequest> JobRequests
        {
            get
            {
                // The JobRequests set is created on first read and reused from then on.
                if ((_JobRequests == null))
                {
                    // The set name string here and in AddToJobRequests must stay in step with the
                    // model.
                    _JobRequests = base.CreateObjectSet<JobRequest>("JobRequests");
                }
                return _JobRequests;
            }
        }
        /// <summary>
        /// Null until JobRequests is first read on this context.
        /// </summary>
        private ObjectSet<JobRequest> _JobRequests;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Task> Tasks
        {
            get
            {
                // The Tasks set is created lazily, like the other sets.
                if ((_Tasks == null))
                {
                    // The entity set name is "Tasks", which is also the name AddToTasks passes to
                    // AddObject.
                    _Tasks = base.CreateObjectSet<Task>("Tasks");
                }
                return _Tasks;
            }
        }
        /// <summary>
        /// Null until Tasks is first read on this context.
        /// </summary>
        private ObjectSet<Task> _Tasks;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TaskEntry> TaskEntries
        {
            get
            {
                // The TaskEntries set is created lazily and cached on first read.
                if ((_TaskEntries == null))
                {
                    // The entity set name "TaskEntries" is shared with AddToTaskEntries.
                    _TaskEntries = base.CreateObjectSet<TaskEntry>("TaskEntries");
                }
                return _TaskEntries;
            }
        }
        /// <summary>
        /// Null until TaskEntries is first read on this context.
        /// </summary>
        private ObjectSet<TaskEntry> _TaskEntries;

        #endregion

        #region AddTo Methods
    
        /// <summary>
        /// Deprecated Method for adding a new object to the Jobs EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToJobs(Job job)
        {
            // AddObject puts the Job into the Added state under the "Jobs" set, and it is inserted
            // when the base context saves. Related entities that are reachable through its
            // navigation properties and not yet tracked are added along with it.
            this.AddObject("Jobs", job);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the JobEntries EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToJobEntries(JobEntry jobEntry)
        {
            // Adds the entry to the "JobEntries" set in the Added state. Its Job link, if set,
            // travels with it as a relationship entry.
            this.AddObject("JobEntries", jobEntry);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the JobRequests EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToJobRequests(JobRequest jobRequest)
        {
            // Adds the request to "JobRequests". The entry it points to through JobEntry is
            // tracked alongside it if it is not tracked already.
            this.AddObject("JobRequests", jobRequest);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the Tasks EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTasks(Task task)
        {
            // Adds the task to "Tasks". Its Id is supplied by the caller, not generated here.
            this.AddObject("Tasks", task);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the TaskEntries EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTaskEntries(TaskEntry taskEntry)
        {
            // Adds the task entry to "TaskEntries" together with any untracked JobEntry or Task it
            // links to.
            this.AddObject("TaskEntries", taskEntry);
        }

        #endregion
    }

    #endregion

    #region Entities
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="Job")]
    [Serializable()]
    [DataContract(IsReference=true)]
    public partial class Job: EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new Job object.
        /// </summary>
        /// <param name="accessionCode">Initial value of the AccessionCode property.</param>
        /// <param name="accessionHash">Initial value of the AccessionHash property.</param>
        /// <param name="accessionString">Initial value of the AccessionString property.</param>
        /// <param name="data">Initial value of the Data property.</param>
        public static Job CreateJob(global::System.String accessionCode, global::System.String accessionHash, global::System.String accessionString, global::System.Byte[] data)
        {
            // Fills only the non-nullable columns. Navigation collections start empty, and the
            // entity is not attached to any context until it is added.
            Job job = new Job();
            // AccessionCode is the key, and its setter runs only when the value differs from the
            // field. The field starts as null, so a null argument here skips the setter's
            // validation and leaves the key null.
            job.AccessionCode = accessionCode;
            // AccessionHash has no equality guard, so a null argument reaches SetValidValue with
            // isNullable false and throws a ConstraintException before the Job is returned.
            job.AccessionHash = accessionHash;
            job.AccessionString = accessionString;
            // Data is also non-nullable, so a null byte array throws here. An empty array passes.
            job.Data = data;
            return job;
        }
        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.String AccessionCode
        {
            // Returns the key field directly. Together with the other key values, it forms the
            // EntityKey under which the context tracks this Job.
            get
            {
                return _AccessionCode;
            }
            set
            {
                // Assigning the value already held is a no-op, so no change is reported. Entity
                // Framework refuses a reported change to a key property of an entity it already
                // tracks. Reassigning the same code to a tracked Job is therefore harmless, while
                // a different code fails.
                if (_AccessionCode != value)
                {
                    // Order matters: the partial hook runs first, then ReportPropertyChanging lets
                    // the tracker record the original value before the field is overwritten.
                    // ReportPropertyChanged then marks the property modified, and the Changed hook
                    // runs last, seeing the new value.
                    OnAccessionCodeChanging(value);
                    ReportPropertyChanging("AccessionCode");
                    // isNullable is false, so a null value throws a ConstraintException here. The
                    // Changing reports have already fired by then, but the field keeps its old
                    // value.
                    _AccessionCode = StructuralObject.SetValidValue(value, false, "AccessionCode");
                    ReportPropertyChanged("AccessionCode");
                    OnAccessionCodeChanged();
                }
            }
        }
        /// <summary>
        /// Backing field for the key. It is written only through the setter, so every change is
        /// reported to the tracker.
        /// </summary>
        private global::System.String _AccessionCode;
        /// <summary>
        /// The two hooks are partial methods. If no other part of the class implements them, the
        /// compiler removes the calls.
        /// </summary>
        partial void OnAccessionCodeChanging(global::System.String value);
        partial void OnAccessionCodeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.String AccessionHash
        {
            get
            {
                return _AccessionHash;
            }
            set
            {
                // Unlike the key setters, there is no equality check, so assigning the current
                // hash still runs both hooks and both reports to the tracker.
                OnAccessionHashChanging(value);
                ReportPropertyChanging("AccessionHash");
                // Null is rejected with a ConstraintException because isNullable is false. Any
                // non-null string, including an empty one, is accepted.
                _AccessionHash = StructuralObject.SetValidValue(value, false, "AccessionHash");
                ReportPropertyChanged("AccessionHash");
                OnAccessionHashChanged();
            }
        }
        /// <summary>
        /// Holds the hash text exactly as assigned. Nothing in this class derives it from
        /// AccessionCode or AccessionString.
        /// </summary>
        private global::System.String _AccessionHash;
        partial void OnAccessionHashChanging(global::System.String value);
        partial void OnAccessionHashChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.String AccessionString
        {
            get
            {
                return _AccessionString;
            }
            set
            {
                // Same sequence as AccessionHash: hook, changing report, validated write, changed
                // report, hook.
                OnAccessionStringChanging(value);
                ReportPropertyChanging("AccessionString");
                // A null string throws here. No length limit is applied in this class, so any
                // limit comes from the store when changes are saved.
                _AccessionString = StructuralObject.SetValidValue(value, false, "AccessionString");
                ReportPropertyChanged("AccessionString");
                OnAccessionStringChanged();
            }
        }
        private global::System.String _AccessionString;
        partial void OnAccessionStringChanging(global::System.String value);
        partial void OnAccessionStringChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte[] Data
        {
            get
            {
                // The byte array is read through StructuralObject.GetValidValue instead of
                // returning the field as the string properties do.
                return StructuralObject.GetValidValue(_Data);
            }
            set
            {
                // Hooks and reports surround the write even when the same array reference is
                // assigned again.
                OnDataChanging(value);
                ReportPropertyChanging("Data");
                // Null is rejected because the column is non-nullable. An empty array is accepted.
                _Data = StructuralObject.SetValidValue(value, false, "Data");
                ReportPropertyChanged("Data");
                OnDataChanged();
            }
        }
        /// <summary>
        /// Backing field for the payload bytes of this Job.
        /// </summary>
        private global::System.Byte[] _Data;
        partial void OnDataChanging(global::System.Byte[] value);
        partial void OnDataChanged();

        #endregion

    
        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_JobEntry_0", "JobEntry")]
        public EntityCollection<JobEntry> JobEntries
        {
            get
            {
                // Resolves the many end of the "Data.FK_JobEntry_0" association through this
                // entity's RelationshipManager. Adding a JobEntry to the collection sets that
                // entry's Job to this Job.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<JobEntry>("Data.FK_JobEntry_0", "JobEntry");
            }
            set
            {
                // A null assignment is ignored and the existing collection is kept. A non-null
                // collection is attached as this end through InitializeRelatedCollection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<JobEntry>("Data.FK_JobEntry_0", "JobEntry", value);
                }
            }
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_Task_0", "Task")]
        public EntityCollection<Task> Tasks
        {
            get
            {
                // The Tasks of this Job come from the "Data.FK_Task_0" association, whose other
                // end is Task.Job.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Task>("Data.FK_Task_0", "Task");
            }
            set
            {
                // A null assignment leaves the current Tasks collection in place.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Task>("Data.FK_Task_0", "Task", value);
                }
            }
        }

        #endregion

    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="JobEntry")]
    [Serializable()]
    [DataContract(IsReference=true)]
    public partial class JobEntry: EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new JobEntry object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="jobEntryPriority">Initial value of the JobEntryPriority property.</param>
        /// <param name="scheduledTime">Initial value of the ScheduledTime property.</param>
        /// <param name="jobEntryStatus">Initial value of the JobEntryStatus property.</param>
        public static JobEntry CreateJobEntry(global::System.Guid id, global::System.Byte jobEntryPriority, global::System.DateTime scheduledTime, global::System.Byte jobEntryStatus)
        {
            // Sets the four non-nullable columns. Details stays null, and the entry is linked to
            // no Job.
            JobEntry jobEntry = new JobEntry();
            // Id is the key with an equality guard. Passing Guid.Empty matches the field's
            // default, so the setter does nothing and the Id stays Guid.Empty.
            jobEntry.Id = id;
            // The priority byte is stored as given. Any value from 0 to 255 passes, whether or not
            // the enum behind Priority defines it.
            jobEntry.JobEntryPriority = jobEntryPriority;
            // The DateTime is stored unchanged. No Kind or range check is made here.
            jobEntry.ScheduledTime = scheduledTime;
            // The status byte is stored as given, with no check against the JobEntryStatus enum.
            jobEntry.JobEntryStatus = jobEntryStatus;
            return jobEntry;
        }
        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Guid Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // The guard skips reporting when the Guid is unchanged, so changes to the key of a
                // tracked entry are reported only when the value really differs.
                if (_Id != value)
                {
                    OnIdChanging(value);
                    ReportPropertyChanging("Id");
                    // The Guid overload of SetValidValue takes no nullability flag because a Guid
                    // cannot be null.
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                    OnIdChanged();
                }
            }
        }
        /// <summary>
        /// Key field. It defaults to Guid.Empty until a value is assigned.
        /// </summary>
        private global::System.Guid _Id;
        partial void OnIdChanging(global::System.Guid value);
        partial void OnIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte JobEntryPriority
        {
            get
            {
                return _JobEntryPriority;
            }
            set
            {
                // No guard: every assignment, even an equal byte, goes through the hooks and both
                // tracker reports.
                OnJobEntryPriorityChanging(value);
                ReportPropertyChanging("JobEntryPriority");
                // The byte type already bounds the value to 0..255, and SetValidValue adds no
                // further limit.
                _JobEntryPriority = StructuralObject.SetValidValue(value, "JobEntryPriority");
                ReportPropertyChanged("JobEntryPriority");
                OnJobEntryPriorityChanged();
            }
        }
        /// <summary>
        /// Raw stored priority code. The Priority property below reads and writes it as an enum.
        /// </summary>
        private global::System.Byte _JobEntryPriority;
        partial void OnJobEntryPriorityChanging(global::System.Byte value);
        partial void OnJobEntryPriorityChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.DateTime ScheduledTime
        {
            get
            {
                return _ScheduledTime;
            }
            set
            {
                // The scheduled time is reported and written like the other scalars. No comparison
                // with the current clock is made in this class.
                OnScheduledTimeChanging(value);
                ReportPropertyChanging("ScheduledTime");
                // Any DateTime, including DateTime.MinValue, passes here. Whether the store
                // accepts it is decided when changes are saved.
                _ScheduledTime = StructuralObject.SetValidValue(value, "ScheduledTime");
                ReportPropertyChanged("ScheduledTime");
                OnScheduledTimeChanged();
            }
        }
        /// <summary>
        /// Backing field for ScheduledTime. It holds DateTime.MinValue until it is assigned.
        /// </summary>
        private global::System.DateTime _ScheduledTime;
        partial void OnScheduledTimeChanging(global::System.DateTime value);
        partial void OnScheduledTimeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte JobEntryStatus
        {
            get
            {
                return _JobEntryStatus;
            }
            set
            {
                // The status code changes through the same hook and report sequence, so Status
                // writes are tracked too.
                OnJobEntryStatusChanging(value);
                ReportPropertyChanging("JobEntryStatus");
                // Stored as a raw byte. Status converts it to and from the JobEntryStatus enum.
                _JobEntryStatus = StructuralObject.SetValidValue(value, "JobEntryStatus");
                ReportPropertyChanged("JobEntryStatus");
                OnJobEntryStatusChanged();
            }
        }
        /// <summary>
        /// Raw stored status code. The Status property below reads and writes it as an enum.
        /// </summary>
        private global::System.Byte _JobEntryStatus;
        partial void OnJobEntryStatusChanging(global::System.Byte value);
        partial void OnJobEntryStatusChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public global::System.Byte[] Details
        {
            get
            {
                // Details is nullable, so this returns null when no details were stored.
                return StructuralObject.GetValidValue(_Details);
            }
            set
            {
                OnDetailsChanging(value);
                ReportPropertyChanging("Details");
                // isNullable is true, so null is accepted and clears the details.
                _Details = StructuralObject.SetValidValue(value, true, "Details");
                ReportPropertyChanged("Details");
                OnDetailsChanged();
            }
        }
        /// <summary>
        /// Optional detail bytes. The factory never sets this field.
        /// </summary>
        private global::System.Byte[] _Details;
        partial void OnDetailsChanging(global::System.Byte[] value);
        partial void OnDetailsChanged();

        #endregion

    
        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_JobEntry_0", "Job")]
        public Job Job
        {
            get
            {
                // Returns the Job at the one end of "Data.FK_JobEntry_0". This is null when no Job
                // is attached or loaded for this entry.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Job>("Data.FK_JobEntry_0", "Job").Value;
            }
            // Setting a Job adds this entry to that Job's JobEntries collection. Setting null
            // removes the link on both ends.
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Job>("Data.FK_JobEntry_0", "Job").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMember()]
        public EntityReference<Job> JobReference
        {
            get
            {
                // Exposes the same related end that the Job property uses, so callers can Load the
                // Job or check IsLoaded on it.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Job>("Data.FK_JobEntry_0", "Job");
            }
            set
            {
                // A null reference is ignored. A non-null one is attached as this end through
                // InitializeRelatedReference.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Job>("Data.FK_JobEntry_0", "Job", value);
                }
            }
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_JobRequest_0", "JobRequest")]
        public EntityCollection<JobRequest> JobRequests
        {
            get
            {
                // The requests for this entry are the many end of "Data.FK_JobRequest_0", mirrored
                // by JobRequest.JobEntry.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<JobRequest>("Data.FK_JobRequest_0", "JobRequest");
            }
            set
            {
                // Null keeps the current JobRequests collection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<JobRequest>("Data.FK_JobRequest_0", "JobRequest", value);
                }
            }
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_TaskEntry_0", "TaskEntry")]
        public EntityCollection<TaskEntry> TaskEntries
        {
            get
            {
                // TaskEntries here follows "Data.FK_TaskEntry_0". This is a different association
                // from Task.TaskEntries, which uses "Data.FK_TaskEntry_1".
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<TaskEntry>("Data.FK_TaskEntry_0", "TaskEntry");
            }
            set
            {
                // Null keeps the current TaskEntries collection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<TaskEntry>("Data.FK_TaskEntry_0", "TaskEntry", value);
                }
            }
        }

        #endregion

        /// <summary>
        /// Internal enum view of the JobEntryPriority byte. Reading or writing it goes through the
        /// public property, so change tracking still applies.
        /// </summary>
        internal JobEntryPriority Priority
        {
            get
            {
                // The cast does no validation. A stored byte of 200 yields an enum value of 200,
                // even if no named member has that value.
                return (JobEntryPriority)this.JobEntryPriority;
            }
            set
            {
                // Writing goes through the JobEntryPriority setter, so hooks and tracker reports
                // fire. An enum value above 255 keeps only its low 8 bits in an unchecked context.
                this.JobEntryPriority = (byte)value;
            }
        }

        /// <summary>
        /// Internal enum view of the JobEntryStatus byte.
        /// </summary>
        internal JobEntryStatus Status
        {
            get
            {
                // Bytes with no matching enum member pass through as unnamed enum values.
                return (JobEntryStatus)this.JobEntryStatus;
            }
            set
            {
                // The enum is converted to a byte and stored through the tracked JobEntryStatus
                // setter.
                this.JobEntryStatus = (byte)value;
            }
        }
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="JobEntryTemplate")]
    [Serializable()]
    [DataContract(IsReference=true)]
    public partial class JobEntryTemplate: EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new JobEntryTemplate object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="accessionCode">Initial value of the AccessionCode property.</param>
        /// <param name="jobEntryPriority">Initial value of the JobEntryPriority property.</param>
        /// <param name="data">Initial value of the Data property.</param>
        /// <param name="version">Initial value of the Version property.</param>
        public static JobEntryTemplate CreateJobEntryTemplate(global::System.Int64 id, global::System.String accessionCode, global::System.Byte jobEntryPriority, global::System.Byte[] data, global::System.Int32 version)
        {
            // Sets the five non-nullable columns and returns a template with no Policies.
            JobEntryTemplate jobEntryTemplate = new JobEntryTemplate();
            // Id is an Int64 key guarded for equality. Passing 0 matches the default, so nothing
            // is reported and Id stays 0.
            jobEntryTemplate.Id = id;
            // On this type AccessionCode is not a key, so a null argument is not skipped by a
            // guard. SetValidValue throws a ConstraintException.
            jobEntryTemplate.AccessionCode = accessionCode;
            jobEntryTemplate.JobEntryPriority = jobEntryPriority;
            // A null Data array throws here as well.
            jobEntryTemplate.Data = data;
            // The version number is stored exactly as given. Nothing here increments or compares
            // it.
            jobEntryTemplate.Version = version;
            return jobEntryTemplate;
        }
        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // Reassigning the same Int64 key reports nothing, so a tracked template only sees
                // a change when the Id really differs.
                if (_Id != value)
                {
                    OnIdChanging(value);
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                    OnIdChanged();
                }
            }
        }
        /// <summary>
        /// Key field for the template. It is 0 until assigned.
        /// </summary>
        private global::System.Int64 _Id;
        partial void OnIdChanging(global::System.Int64 value);
        partial void OnIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.String AccessionCode
        {
            get
            {
                return _AccessionCode;
            }
            set
            {
                // No equality guard here, unlike Job.AccessionCode, because on templates this
                // column is not part of the key.
                OnAccessionCodeChanging(value);
                ReportPropertyChanging("AccessionCode");
                // A null code is rejected because the column is non-nullable.
                _AccessionCode = StructuralObject.SetValidValue(value, false, "AccessionCode");
                ReportPropertyChanged("AccessionCode");
                OnAccessionCodeChanged();
            }
        }
        private global::System.String _AccessionCode;
        partial void OnAccessionCodeChanging(global::System.String value);
        partial void OnAccessionCodeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte JobEntryPriority
        {
            get
            {
                return _JobEntryPriority;
            }
            set
            {
                // The raw priority byte changes here. The Priority property below converts it to
                // the Journal enum.
                OnJobEntryPriorityChanging(value);
                ReportPropertyChanging("JobEntryPriority");
                // Any byte passes. Enum validity is not checked.
                _JobEntryPriority = StructuralObject.SetValidValue(value, "JobEntryPriority");
                ReportPropertyChanged("JobEntryPriority");
                OnJobEntryPriorityChanged();
            }
        }
        private global::System.Byte _JobEntryPriority;
        partial void OnJobEntryPriorityChanging(global::System.Byte value);
        partial void OnJobEntryPriorityChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte[] Data
        {
            get
            {
                return StructuralObject.GetValidValue(_Data);
            }
            set
            {
                OnDataChanging(value);
                ReportPropertyChanging("Data");
                // A null array is rejected because Data is non-nullable on templates too.
                _Data = StructuralObject.SetValidValue(value, false, "Data");
                ReportPropertyChanged("Data");
                OnDataChanged();
            }
        }
        private global::System.Byte[] _Data;
        partial void OnDataChanging(global::System.Byte[] value);
        partial void OnDataChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Int32 Version
        {
            get
            {
                return _Version;
            }
            set
            {
                // Every assignment is reported, even when the version is unchanged.
                OnVersionChanging(value);
                ReportPropertyChanging("Version");
                // Any Int32, including a negative number, is accepted.
                _Version = StructuralObject.SetValidValue(value, "Version");
                ReportPropertyChanged("Version");
                OnVersionChanged();
            }
        }
        private global::System.Int32 _Version;
        partial void OnVersionChanging(global::System.Int32 value);
        partial void OnVersionChanged();

        #endregion

    
        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_Policy_0", "Policy")]
        public EntityCollection<Policy> Policies
        {
            get
            {
                // Policies come from the "Data.FK_Policy_0" association, seen from the template
                // end.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Policy>("Data.FK_Policy_0", "Policy");
            }
            set
            {
                // A null assignment keeps the current Policies collection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Policy>("Data.FK_Policy_0", "Policy", value);
                }
            }
        }

        #endregion

        /// <summary>
        /// This Priority uses the JobEntryPriority enum from QuaveRen.Server.Journal, named in
        /// full here, while JobEntry.Priority uses the bare name JobEntryPriority. Both convert to
        /// and from the same byte column, so templates and entries share one stored code for a
        /// given priority only while both enums keep the same underlying values.
        /// </summary>
        internal QuaveRen.Server.Journal.JobEntryPriority Priority
        {
            get
            {
                return (QuaveRen.Server.Journal.JobEntryPriority)this.JobEntryPriority;
            }
            set
            {
                // Stores the enum as a byte through the tracked JobEntryPriority setter, so hooks
                // and reports fire as for a direct write.
                this.JobEntryPriority = (byte)value;
            }
        }

    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="JobRequest")]
    [Serializable()]
    [DataContract(IsReference=true)]
    public partial class JobRequest: EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new JobRequest object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="jobRequestStatus">Initial value of the JobRequestStatus property.</param>
        public static JobRequest CreateJobRequest(global::System.Guid id, global::System.Byte jobRequestStatus)
        {
            // Sets only the key and status. The request is linked to no JobEntry until JobEntry or
            // JobEntryReference is set.
            JobRequest jobRequest = new JobRequest();
            // Guid.Empty leaves the default Id in place without running the setter's body.
            jobRequest.Id = id;
            // The status byte is stored unvalidated. Status gives the enum view of it.
            jobRequest.JobRequestStatus = jobRequestStatus;
            return jobRequest;
        }
        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Guid Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // The equality guard stops a same-value key assignment from reporting a change.
                if (_Id != value)
                {
                    OnIdChanging(value);
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                    OnIdChanged();
                }
            }
        }
        /// <summary>
        /// Key field. It defaults to Guid.Empty.
        /// </summary>
        private global::System.Guid _Id;
        partial void OnIdChanging(global::System.Guid value);
        partial void OnIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte JobRequestStatus
        {
            get
            {
                return _JobRequestStatus;
            }
            set
            {
                // No guard, so every status assignment is tracked.
                OnJobRequestStatusChanging(value);
                ReportPropertyChanging("JobRequestStatus");
                // Any byte from 0 to 255 is accepted.
                _JobRequestStatus = StructuralObject.SetValidValue(value, "JobRequestStatus");
                ReportPropertyChanged("JobRequestStatus");
                OnJobRequestStatusChanged();
            }
        }
        private global::System.Byte _JobRequestStatus;
        partial void OnJobRequestStatusChanging(global::System.Byte value);
        partial void OnJobRequestStatusChanged();

        #endregion

    
        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_JobRequest_0", "JobEntry")]
        public JobEntry JobEntry
        {
            get
            {
                // Returns the JobEntry at the one end of "Data.FK_JobRequest_0". This is null when
                // none is set or loaded.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<JobEntry>("Data.FK_JobRequest_0", "JobEntry").Value;
            }
            // Assigning an entry also adds this request to that entry's JobRequests. Null detaches
            // the request from it.
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<JobEntry>("Data.FK_JobRequest_0", "JobEntry").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMember()]
        public EntityReference<JobEntry> JobEntryReference
        {
            get
            {
                // Same related end as JobEntry, exposed as a reference so callers can Load it or
                // inspect its state.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<JobEntry>("Data.FK_JobRequest_0", "JobEntry");
            }
            set
            {
                // A null reference is ignored, and the current one stays attached.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<JobEntry>("Data.FK_JobRequest_0", "JobEntry", value);
                }
            }
        }

        #endregion

        /// <summary>
        /// Enum view over the JobRequestStatus byte. Its setter writes through the tracked
        /// property.
        /// </summary>
        internal JobRequestStatus Status
        {
            get
            {
                // A byte outside the enum's named values still converts, giving an unnamed enum
                // value.
                return (JobRequestStatus)this.JobRequestStatus;
            }
            set
            {
                // The cast to byte keeps only the low 8 bits of larger enum values in an unchecked
                // context.
                this.JobRequestStatus = (byte)value;
            }
        }
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="Task")]
    [Serializable()]
    [DataContract(IsReference=true)]
    public partial class Task: EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new Task object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="data">Initial value of the Data property.</param>
        public static Task CreateTask(global::System.Int64 id, global::System.Byte[] data)
        {
            // Sets the Int64 key and the payload. The Task belongs to no Job until Job or
            // JobReference is set.
            Task task = new Task();
            // An id of 0 equals the default, so the guarded setter does nothing.
            task.Id = id;
            // A null payload throws a ConstraintException because Data is non-nullable.
            task.Data = data;
            return task;
        }
        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // A same-value key assignment is skipped, so no change is reported for it.
                if (_Id != value)
                {
                    OnIdChanging(value);
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                    OnIdChanged();
                }
            }
        }
        /// <summary>
        /// Key field for Task. It is 0 until assigned.
        /// </summary>
        private global::System.Int64 _Id;
        partial void OnIdChanging(global::System.Int64 value);
        partial void OnIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte[] Data
        {
            get
            {
                // Reads the payload through StructuralObject.GetValidValue, as Job.Data does.
                return StructuralObject.GetValidValue(_Data);
            }
            set
            {
                OnDataChanging(value);
                ReportPropertyChanging("Data");
                // Null is refused. An empty array is stored.
                _Data = StructuralObject.SetValidValue(value, false, "Data");
                ReportPropertyChanged("Data");
                OnDataChanged();
            }
        }
        private global::System.Byte[] _Data;
        partial void OnDataChanging(global::System.Byte[] value);
        partial void OnDataChanged();

        #endregion

    
        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_Task_0", "Job")]
        public Job Job
        {
            get
            {
                // Returns the owning Job through "Data.FK_Task_0". This is null when the Job is
                // not set or loaded.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Job>("Data.FK_Task_0", "Job").Value;
            }
            // Setting the Job adds this Task to that Job's Tasks. Setting null removes it from
            // them.
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Job>("Data.FK_Task_0", "Job").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMember()]
        public EntityReference<Job> JobReference
        {
            get
            {
                // Reference form of the Job link, for Load or IsLoaded checks.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Job>("Data.FK_Task_0", "Job");
            }
            set
            {
                // A null reference is ignored.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Job>("Data.FK_Task_0", "Job", value);
                }
            }
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_TaskEntry_1", "TaskEntry")]
        public EntityCollection<TaskEntry> TaskEntries
        {
            get
            {
                // The TaskEntries of this Task are the many end of "Data.FK_TaskEntry_1", mirrored
                // by TaskEntry.Task.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<TaskEntry>("Data.FK_TaskEntry_1", "TaskEntry");
            }
            set
            {
                // A null assignment keeps the current collection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<TaskEntry>("Data.FK_TaskEntry_1", "TaskEntry", value);
                }
            }
        }

        #endregion

    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="TaskEntry")]
    [Serializable()]
    [DataContract(IsReference=true)]
    public partial class TaskEntry: EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TaskEntry object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="taskEntryStatus">Initial value of the TaskEntryStatus property.</param>
        public static TaskEntry CreateTaskEntry(global::System.Guid id, global::System.Byte taskEntryStatus)
        {
            // Sets the key and status only. Assignee, Percentage and Details start null, and
            // neither the JobEntry nor the Task is linked.
            TaskEntry taskEntry = new TaskEntry();
            // Guid.Empty equals the default key, so the guarded setter does nothing.
            taskEntry.Id = id;
            // The status byte is stored without checking it against TaskEntryStatus.
            taskEntry.TaskEntryStatus = taskEntryStatus;
            return taskEntry;
        }
        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Guid Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // The key guard suppresses reports when the same Guid is assigned again.
                if (_Id != value)
                {
                    OnIdChanging(value);
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                    OnIdChanged();
                }
            }
        }
        /// <summary>
        /// Key field for the task entry.
        /// </summary>
        private global::System.Guid _Id;
        partial void OnIdChanging(global::System.Guid value);
        partial void OnIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.Byte TaskEntryStatus
        {
            get
            {
                return _TaskEntryStatus;
            }
            set
            {
                // Every status assignment reports a change, whether or not the value differs.
                OnTaskEntryStatusChanging(value);
                ReportPropertyChanging("TaskEntryStatus");
                // The full byte range is accepted.
                _TaskEntryStatus = StructuralObject.SetValidValue(value, "TaskEntryStatus");
                ReportPropertyChanged("TaskEntryStatus");
                OnTaskEntryStatusChanged();
            }
        }
        private global::System.Byte _TaskEntryStatus;
        partial void OnTaskEntryStatusChanging(global::System.Byte value);
        partial void OnTaskEntryStatusChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public Nullable<global::System.Guid> Assignee
        {
            get
            {
                // Returns null when no assignee Guid has been stored.
                return _Assignee;
            }
            set
            {
                OnAssigneeChanging(value);
                ReportPropertyChanging("Assignee");
                // The Nullable Guid overload accepts null, which clears the assignee.
                _Assignee = StructuralObject.SetValidValue(value, "Assignee");
                ReportPropertyChanged("Assignee");
                OnAssigneeChanged();
            }
        }
        /// <summary>
        /// Optional assignee id. Nothing here checks it against any other table.
        /// </summary>
        private Nullable<global::System.Guid> _Assignee;
        partial void OnAssigneeChanging(Nullable<global::System.Guid> value);
        partial void OnAssigneeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public Nullable<global::System.Int64> Percentage
        {
            get
            {
                // Null means no percentage has been stored.
                return _Percentage;
            }
            set
            {
                OnPercentageChanging(value);
                ReportPropertyChanging("Percentage");
                // Any Int64 is accepted, so values below 0 or above 100 are stored as given.
                _Percentage = StructuralObject.SetValidValue(value, "Percentage");
                ReportPropertyChanged("Percentage");
                OnPercentageChanged();
            }
        }
        /// <summary>
        /// Optional progress value, stored as a nullable Int64.
        /// </summary>
        private Nullable<global::System.Int64> _Percentage;
        partial void OnPercentageChanging(Nullable<global::System.Int64> value);
        partial void OnPercentageChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public global::System.Byte[] Details
        {
            get
            {
                // Returns null when no details are stored.
                return StructuralObject.GetValidValue(_Details);
            }
            set
            {
                OnDetailsChanging(value);
                ReportPropertyChanging("Details");
                // isNullable is true, so null clears the details.
                _Details = StructuralObject.SetValidValue(value, true, "Details");
                ReportPropertyChanged("Details");
                OnDetailsChanged();
            }
        }
        /// <summary>
        /// Optional detail bytes for the task entry.
        /// </summary>
        private global::System.Byte[] _Details;
        partial void OnDetailsChanging(global::System.Byte[] value);
        partial void OnDetailsChanged();

        #endregion

    
        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_TaskEntry_0", "JobEntry")]
        public JobEntry JobEntry
        {
            get
            {
                // Returns the JobEntry at the one end of "Data.FK_TaskEntry_0". Nothing in these
                // classes requires that this entry's Job be the same as Task.Job.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<JobEntry>("Data.FK_TaskEntry_0", "JobEntry").Value;
            }
            // Setting the entry also adds this task entry to its TaskEntries. Setting null removes
            // that link.
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<JobEntry>("Data.FK_TaskEntry_0", "JobEntry").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMember()]
        public EntityReference<JobEntry> JobEntryReference
        {
            get
            {
                // Reference form of the JobEntry link, usable for explicit Load.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<JobEntry>("Data.FK_TaskEntry_0", "JobEntry");
            }
            set
            {
                // A null reference is ignored, and the current one is kept.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<JobEntry>("Data.FK_TaskEntry_0", "JobEntry", value);
                }
            }
        }
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnore]
        [SoapIgnore]
        [DataMember()]
        [EdmRelationshipNavigationProperty("Data", "FK_TaskEntry_1", "Task")]
        public Task Task
        {
            get
            {
                // Returns the Task at the one end of "Data.FK_TaskEntry_1". This is null when it
                // is not set or loaded.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Task>("Data.FK_TaskEntry_1", "Task").Value;
            }
            // Assigning a Task adds this entry to that Task's TaskEntries. Null unlinks it.
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Task>("Data.FK_TaskEntry_1", "Task").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMember()]
        public EntityReference<Task> TaskReference
        {
            get
            {
                // Reference form of the Task link.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Task>("Data.FK_TaskEntry_1", "Task");
            }
            set
            {
                // A null reference leaves the current Task reference attached.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Task>("Data.FK_TaskEntry_1", "Task", value);
                }
            }
        }

        #endregion

        /// <summary>
        /// Enum view over the TaskEntryStatus byte. Writes go through the tracked setter.
        /// </summary>
        internal TaskEntryStatus Status
        {
            get
            {
                // Unmatched bytes convert to unnamed enum values, and no exception is thrown.
                return (TaskEntryStatus)this.TaskEntryStatus;
            }
            set
            {
                // Stores the enum as a byte. Larger enum values keep only their low 8 bits in an
                // unchecked context.
                this.TaskEntryStatus = (byte)value;
            }
        }
    }

    #endregion

}
