#pragma warning disable 1591

namespace QuaveRen.Server.Controller.Data
{
    using System;
    using System.Data.Objects;
    using System.Data.EntityClient;

    public partial class ScheduleDataContext : ObjectContext
    {
        #region Constructors

        /// <summary>
        /// Initializes a new ScheduleDataContext object using the connection string found in the 'ScheduleDataContext' section of the application configuration file.
        /// </summary>
        public ScheduleDataContext(): base("name=ScheduleDataContext", "ScheduleDataContext")
        {
        }
    
        /// <summary>
        /// Initialize a new ScheduleDataContext object.
        /// </summary>
        public ScheduleDataContext(string connectionString) : base(connectionString, "ScheduleDataContext")
        {
        }
    
        /// <summary>
        /// Initialize a new ScheduleDataContext object.
        /// </summary>
        public ScheduleDataContext(EntityConnection connection) : base(connection, "ScheduleDataContext")
        {
        }

        #endregion

        #region ObjectSet Properties
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<CachePolicy> CachePolicies
        {
            get
            {
                // The set is created on first use and cached for the life of this context. Every
                // later call returns the same ObjectSet.
                if ((_CachePolicies == null))
                {
                    _CachePolicies = base.CreateObjectSet<CachePolicy>("CachePolicies");
                }
                return _CachePolicies;
            }
        }
        private ObjectSet<CachePolicy> _CachePolicies;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<DBVersion> DBVersions
        {
            get
            {
                // Created once per context on first access, like the other sets.
                if ((_DBVersions == null))
                {
                    _DBVersions = base.CreateObjectSet<DBVersion>("DBVersions");
                }
                return _DBVersions;
            }
        }
        private ObjectSet<DBVersion> _DBVersions;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Distribution> Distributions
        {
            get
            {
                if ((_Distributions == null))
                {
                    // A distribution can be shared by several policies through its Policies
                    // collection.
                    _Distributions = base.CreateObjectSet<Distribution>("Distributions");
                }
                return _Distributions;
            }
        }
        private ObjectSet<Distribution> _Distributions;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<JobEntryTemplate> JobEntryTemplates
        {
            get
            {
                if ((_JobEntryTemplates == null))
                {
                    _JobEntryTemplates = base.CreateObjectSet<JobEntryTemplate>("JobEntryTemplates");
                }
                return _JobEntryTemplates;
            }
        }
        private ObjectSet<JobEntryTemplate> _JobEntryTemplates;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Policy> Policies
        {
            get
            {
                // Policies is the set that AddPolicy, DeletePolicy and ApplyPolicyChanges work
                // against.
                if ((_Policies == null))
                {
                    _Policies = base.CreateObjectSet<Policy>("Policies");
                }
                return _Policies;
            }
        }
        private ObjectSet<Policy> _Policies;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<ScheduleLog> ScheduleLogs
        {
            get
            {
                // Each schedule has at most one log, and the log is keyed by ScheduleId.
                if ((_ScheduleLogs == null))
                {
                    _ScheduleLogs = base.CreateObjectSet<ScheduleLog>("ScheduleLogs");
                }
                return _ScheduleLogs;
            }
        }
        private ObjectSet<ScheduleLog> _ScheduleLogs;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Schedule> Schedules
        {
            get
            {
                if ((_Schedules == null))
                {
                    // A schedule can be shared by several policies through its Policies
                    // collection.
                    _Schedules = base.CreateObjectSet<Schedule>("Schedules");
                }
                return _Schedules;
            }
        }
        private ObjectSet<Schedule> _Schedules;

        #endregion
        #region AddTo Methods

        /// <summary>
        /// Deprecated Method for adding a new object to the CachePolicies EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToCachePolicies(CachePolicy cachePolicy)
        {
            // The set name must match the entity set in the model. A wrong name fails when the
            // object is added, not when this compiles.
            base.AddObject("CachePolicies", cachePolicy);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the DBVersions EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToDBVersions(DBVersion dBVersion)
        {
            base.AddObject("DBVersions", dBVersion);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the Distributions EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToDistributions(Distribution distribution)
        {
            base.AddObject("Distributions", distribution);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the JobEntryTemplates EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToJobEntryTemplates(JobEntryTemplate jobEntryTemplate)
        {
            base.AddObject("JobEntryTemplates", jobEntryTemplate);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the Policies EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToPolicies(Policy policy)
        {
            base.AddObject("Policies", policy);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the ScheduleLogs EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToScheduleLogs(ScheduleLog scheduleLog)
        {
            base.AddObject("ScheduleLogs", scheduleLog);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the Schedules EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToSchedules(Schedule schedule)
        {
            base.AddObject("Schedules", schedule);
        }

        #endregion

        /// <summary>
        /// Explicit add operation. EF ObjectContexts are cluttered enough. This operation 
        /// adds the extra logic that detects the entity set from the object and adds it to the context.
        /// </summary>
        /// <param name="policy">The policy object to insert into the database.</param>
        public void AddPolicy(Policy policy)
        {
            // Each related record is added to its own entity set by name before the policy itself.
            // A null navigation property is skipped, so a policy with only some related records
            // still inserts. Calling this twice with the same objects adds them twice, and EF
            // rejects objects that are already tracked.
            if (policy.Schedule != null)
            {
                AddToSchedules(policy.Schedule);
            }
            if (policy.Distribution != null)
            {
                AddToDistributions(policy.Distribution);
            }
            if (policy.CachePolicy != null)
            {
                AddToCachePolicies(policy.CachePolicy);
            }
            if (policy.JobEntryTemplate != null)
            {
                AddToJobEntryTemplates(policy.JobEntryTemplate);
            }
            // The policy goes in last, after every related record it points to is tracked by the
            // context.
            AddToPolicies(policy);
        }

        /// <summary>
        /// Deletes the given policy as well as any related entities.
        /// </summary>
        /// <param name="policy">The policy object to delete from the database.</param>
        public void DeletePolicy(Policy policy)
        {
            // The related records are marked deleted through the policy's navigation properties
            // before the policy itself, whose deletion clears them. Only related records the
            // context has already loaded are reached. A reference that was never loaded reads as
            // null, so that row is left in the database.
            // Each null check lets a policy that lacks a schedule, distribution, cache rule or job
            // template be deleted without an error. Nothing is written until SaveChanges runs on
            // this context.
            if (policy.Schedule != null)
                DeleteObject(policy.Schedule);
            if (policy.Distribution != null)
                DeleteObject(policy.Distribution);
            if (policy.CachePolicy != null)
                DeleteObject(policy.CachePolicy);
            if (policy.JobEntryTemplate != null)
                DeleteObject(policy.JobEntryTemplate);
            DeleteObject(policy);
        }

        #region Entity Object Specialized Apply Model

        /// <summary>
        /// Copies the property values of a disconnected CachePolicy object onto the tracked entity with the same key.
        /// The entity record in database will be overwritten by property values of the modified entity.
        /// </summary>
        /// <param name="cachePolicy">Modified disconnected CachePolicy object.</param>
        public void ApplyCachePolicyChanges(CachePolicy cachePolicy)
        {
            // ApplyPropertyChanges needs an entity with the same key already attached in the named
            // set, or it throws. Only scalar properties are copied. Relationships such as the
            // policy's schedule are left as they are on the tracked entity.
            this.ApplyPropertyChanges("CachePolicies", cachePolicy);
        }
    
        /// <summary>
        /// Copies the property values of a disconnected Distribution object onto the tracked entity with the same key.
        /// The entity record in database will be overwritten by property values of the modified entity.
        /// </summary>
        /// <param name="distribution">Modified disconnected Distribution object.</param>
        public void ApplyDistributionChanges(Distribution distribution)
        {
            this.ApplyPropertyChanges("Distributions", distribution);
        }
    
        /// <summary>
        /// Copies the property values of a disconnected JobEntryTemplate object onto the tracked entity with the same key.
        /// The entity record in database will be overwritten by property values of the modified entity.
        /// </summary>
        /// <param name="jobEntryTemplate">Modified disconnected JobEntryTemplate object.</param>
        public void ApplyJobEntryTemplateChanges(JobEntryTemplate jobEntryTemplate)
        {
            this.ApplyPropertyChanges("JobEntryTemplates", jobEntryTemplate);
        }
    
        /// <summary>
        /// Copies the property values of a disconnected Policy object onto the tracked entity with the same key.
        /// The entity record in database will be overwritten by property values of the modified entity.
        /// </summary>
        /// <param name="policy">Modified disconnected Policy object.</param>
        public void ApplyPolicyChanges(Policy policy)
        {
            // Changes to a policy's Schedule, Distribution, CachePolicy or JobEntryTemplate are
            // not carried over here. Each needs its own Apply call with the matching object.
            this.ApplyPropertyChanges("Policies", policy);
        }
    
        /// <summary>
        /// Copies the property values of a disconnected Schedule object onto the tracked entity with the same key.
        /// The entity record in database will be overwritten by property values of the modified entity.
        /// </summary>
        /// <param name="schedule">Modified disconnected Schedule object.</param>
        public void ApplyScheduleChanges(Schedule schedule)
        {
            this.ApplyPropertyChanges("Schedules", schedule);
        }

        #endregion

    }
}
