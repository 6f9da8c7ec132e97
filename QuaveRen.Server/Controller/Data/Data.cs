/*
 * Defines the Entity Framework entity classes Agent, Cache, CachePolicy, Configuration and
 * License, plus the ControllerDataContext object context that exposes entity sets and add methods.
 * Each entity stores its columns in private fields. Each property setter runs the same sequence: a
 * partial "Changing" hook, a change report to the tracker, validation through
 * StructuralObject.SetValidValue, a second change report, and a partial "Changed" hook. Navigation
 * properties do not store related objects themselves; they go through the RelationshipManager
 * using the FK_Agent_0 and FK_Policy_1 relationship names. Each entity also has an internal "Extra
 * Code" property that casts a byte column to and from an enum in another namespace.
 */
using System;
using System.ComponentModel;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="Agent")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class Agent : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new Agent object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="agentStatus">Initial value of the AgentStatus property.</param>
        /// <param name="agentVersion">Initial value of the AgentVersion property.</param>
        /// <param name="runnerMexEndpoint">Initial value of the RunnerMexEndpoint property.</param>
        /// <param name="diagnosticMexEndpoint">Initial value of the DiagnosticMexEndpoint property.</param>
        public static Agent CreateAgent(global::System.Guid id, byte agentStatus, global::System.String agentVersion, global::System.String runnerMexEndpoint, global::System.String diagnosticMexEndpoint)
        {
            // Every required value goes through its public setter, so the partial hooks and change
            // reports fire just as they would for a later assignment. The nullable AgentHost is
            // not a parameter and stays null. The returned Agent is not attached to any context,
            // so it must be passed to AddToAgents before a save will insert it.
            Agent agent = new Agent();
            agent.Id = id;
            agent.AgentStatus = agentStatus;
            agent.AgentVersion = agentVersion;
            agent.RunnerMexEndpoint = runnerMexEndpoint;
            agent.DiagnosticMexEndpoint = diagnosticMexEndpoint;
            return agent;
        }

        #endregion

        #region Primitive Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Guid Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // Only key setters compare before assigning, so assigning the current Id again
                // raises no notifications. Once the entity is attached, the change tracker does
                // not allow a key property to change, so Id has to be set before the entity is
                // added.
                if (_Id != value)
                {
                    // The order matters. ReportPropertyChanging has to run before the field is
                    // overwritten so the tracker can note the old value, and ReportPropertyChanged
                    // runs after the write.
                    OnIdChanging(value);
                    ReportPropertyChanging("Id");
                    // For a Guid, SetValidValue has no null case to reject and returns the value
                    // as given.
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                    OnIdChanged();
                }
            }
        }
        /// <summary>
        /// Holds Guid.Empty until a value is assigned, either by CreateAgent or by materialization
        /// from a query.
        /// </summary>
        private global::System.Guid _Id;
        /// <summary>
        /// If no other part of this partial class implements these hooks, the calls to them are
        /// removed together with the evaluation of their arguments.
        /// </summary>
        partial void OnIdChanging(global::System.Guid value);
        partial void OnIdChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte AgentStatus
        {
            get
            {
                return _AgentStatus;
            }
            set
            {
                // Unlike Id, this setter has no equality check, so assigning the value it already
                // holds still runs both hooks and both change reports.
                OnAgentStatusChanging(value);
                ReportPropertyChanging("AgentStatus");
                // Stored as a byte, so only 0 to 255 can be represented. The Status property below
                // is the typed view of the same field.
                _AgentStatus = StructuralObject.SetValidValue(value, "AgentStatus");
                ReportPropertyChanged("AgentStatus");
                OnAgentStatusChanged();
            }
        }
        private byte _AgentStatus;
        partial void OnAgentStatusChanging(byte value);
        partial void OnAgentStatusChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String AgentVersion
        {
            get
            {
                return _AgentVersion;
            }
            set
            {
                OnAgentVersionChanging(value);
                ReportPropertyChanging("AgentVersion");
                // The false argument marks the string as non-nullable: assigning null makes
                // SetValidValue throw a ConstraintException instead of storing it, and an empty
                // string is accepted.
                _AgentVersion = StructuralObject.SetValidValue(value, false, "AgentVersion");
                ReportPropertyChanged("AgentVersion");
                OnAgentVersionChanged();
            }
        }
        private global::System.String _AgentVersion;
        partial void OnAgentVersionChanging(global::System.String value);
        partial void OnAgentVersionChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String RunnerMexEndpoint
        {
            get
            {
                return _RunnerMexEndpoint;
            }
            set
            {
                OnRunnerMexEndpointChanging(value);
                ReportPropertyChanging("RunnerMexEndpoint");
                // Follows the same non-null rule as AgentVersion. A null endpoint is rejected
                // before the field changes, so the old value stays in place.
                _RunnerMexEndpoint = StructuralObject.SetValidValue(value, false, "RunnerMexEndpoint");
                ReportPropertyChanged("RunnerMexEndpoint");
                OnRunnerMexEndpointChanged();
            }
        }
        private global::System.String _RunnerMexEndpoint;
        partial void OnRunnerMexEndpointChanging(global::System.String value);
        partial void OnRunnerMexEndpointChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String DiagnosticMexEndpoint
        {
            get
            {
                return _DiagnosticMexEndpoint;
            }
            set
            {
                OnDiagnosticMexEndpointChanging(value);
                ReportPropertyChanging("DiagnosticMexEndpoint");
                // Follows the same non-null rule as the other endpoint. If the assignment throws,
                // the Changed hook and ReportPropertyChanged are skipped because they come after
                // this line.
                _DiagnosticMexEndpoint = StructuralObject.SetValidValue(value, false, "DiagnosticMexEndpoint");
                ReportPropertyChanged("DiagnosticMexEndpoint");
                OnDiagnosticMexEndpointChanged();
            }
        }
        private global::System.String _DiagnosticMexEndpoint;
        partial void OnDiagnosticMexEndpointChanging(global::System.String value);
        partial void OnDiagnosticMexEndpointChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String AgentHost
        {
            get
            {
                return _AgentHost;
            }
            set
            {
                OnAgentHostChanging(value);
                ReportPropertyChanging("AgentHost");
                // The true argument allows null. AgentHost is the only string column of Agent that
                // may be empty in the store, which is why CreateAgent does not require it.
                _AgentHost = StructuralObject.SetValidValue(value, true, "AgentHost");
                ReportPropertyChanged("AgentHost");
                OnAgentHostChanged();
            }
        }
        private global::System.String _AgentHost;
        partial void OnAgentHostChanging(global::System.String value);
        partial void OnAgentHostChanged();

        #endregion

        #region Navigation Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("Data", "FK_Agent_0", "License")]
        public License License
        {
            get
            {
                // Reads the License at the "License" end of the FK_Agent_0 relationship. The
                // result is null when no related License is attached or loaded. Assigning null
                // removes the link, and assigning a License moves this Agent into that License's
                // Agents collection.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<License>("Data.FK_Agent_0", "License").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<License>("Data.FK_Agent_0", "License").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<License> LicenseReference
        {
            get
            {
                // Returns the EntityReference object itself rather than its Value. This lets
                // callers load the related License or inspect the reference, and it is the same
                // object the License property reads through.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<License>("Data.FK_Agent_0", "License");
            }
            set
            {
                // A null assignment is ignored and leaves the current reference in place. A
                // non-null reference is handed to InitializeRelatedReference, which is how a
                // deserialized reference, marked DataMember here, gets attached.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<License>("Data.FK_Agent_0", "License", value);
                }
            }
        }

        #endregion

        #region Extra Code
    
        /// <summary>
        /// Gives a typed enum view of the AgentStatus byte. No range check is made: a stored byte
        /// with no matching enum member comes back as an unnamed enum value without error.
        /// </summary>
        internal QuaveRen.Server.Execution.AgentStatus Status
        {
            get
            {
                return (QuaveRen.Server.Execution.AgentStatus)AgentStatus;
            }
            set
            {
                // Writing goes through AgentStatus rather than the field, so setting Status still
                // fires the AgentStatus hooks and change reports. For example, an enum value whose
                // number is 3 is stored as byte 3.
                AgentStatus = (byte)value;
            }
        }

        #endregion
    }

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="Cache")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class Cache : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new Cache object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="key">Initial value of the Key property.</param>
        /// <param name="agentId">Initial value of the AgentId property.</param>
        /// <param name="expirationTime">Initial value of the ExpirationTime property.</param>
        /// <param name="priority">Initial value of the Priority property.</param>
        public static Cache CreateCache(global::System.Int64 id, global::System.String key, global::System.Guid agentId, global::System.DateTime expirationTime, byte priority)
        {
            // Same pattern as CreateAgent. All five columns of Cache are required, so the new
            // object is complete but detached until AddToCaches is called.
            Cache cache = new Cache();
            cache.Id = id;
            cache.Key = key;
            cache.AgentId = agentId;
            cache.ExpirationTime = expirationTime;
            cache.Priority = priority;
            return cache;
        }

        #endregion

        #region Primitive Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // The key here is an Int64, compared by value. The same no-op-on-equal and
                // no-change-once-attached rules as Agent.Id apply.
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
        private global::System.Int64 _Id;
        partial void OnIdChanging(global::System.Int64 value);
        partial void OnIdChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String Key
        {
            get
            {
                return _Key;
            }
            set
            {
                OnKeyChanging(value);
                ReportPropertyChanging("Key");
                // A null Key is rejected by SetValidValue with the false flag. Nothing in this
                // class requires Key to be unique, because the entity key is Id.
                _Key = StructuralObject.SetValidValue(value, false, "Key");
                ReportPropertyChanged("Key");
                OnKeyChanged();
            }
        }
        private global::System.String _Key;
        partial void OnKeyChanging(global::System.String value);
        partial void OnKeyChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Guid AgentId
        {
            get
            {
                return _AgentId;
            }
            set
            {
                OnAgentIdChanging(value);
                ReportPropertyChanging("AgentId");
                // AgentId is a plain Guid column with no navigation property. Changing it does not
                // move the Cache between agents in any relationship the tracker knows about; it
                // only changes the stored value.
                _AgentId = StructuralObject.SetValidValue(value, "AgentId");
                ReportPropertyChanged("AgentId");
                OnAgentIdChanged();
            }
        }
        private global::System.Guid _AgentId;
        partial void OnAgentIdChanging(global::System.Guid value);
        partial void OnAgentIdChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime ExpirationTime
        {
            get
            {
                return _ExpirationTime;
            }
            set
            {
                OnExpirationTimeChanging(value);
                ReportPropertyChanging("ExpirationTime");
                // The DateTime is stored as given. No time-zone conversion or range check happens
                // in this setter.
                _ExpirationTime = StructuralObject.SetValidValue(value, "ExpirationTime");
                ReportPropertyChanged("ExpirationTime");
                OnExpirationTimeChanged();
            }
        }
        private global::System.DateTime _ExpirationTime;
        partial void OnExpirationTimeChanging(global::System.DateTime value);
        partial void OnExpirationTimeChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte Priority
        {
            get
            {
                return _Priority;
            }
            set
            {
                OnPriorityChanging(value);
                ReportPropertyChanging("Priority");
                // Raw byte form of the priority. CachePriority below is the enum view over this
                // same field.
                _Priority = StructuralObject.SetValidValue(value, "Priority");
                ReportPropertyChanged("Priority");
                OnPriorityChanged();
            }
        }
        private byte _Priority;
        partial void OnPriorityChanging(byte value);
        partial void OnPriorityChanged();

        #endregion

        #region Extra Code
    
        /// <summary>
        /// Casts between the Priority byte and the caching enum. Assigning through it fires the
        /// Priority hooks and notifications. Note the naming: in Cache the byte is Priority and the
        /// enum is CachePriority, while CachePolicy reverses the two.
        /// </summary>
        internal QuaveRen.Server.Caching.CacheItemPriority CachePriority
        {
            get
            {
                return (QuaveRen.Server.Caching.CacheItemPriority)Priority;
            }
            set
            {
                Priority = (byte)value;
            }
        }

        #endregion
    }

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="CachePolicy")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class CachePolicy : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new CachePolicy object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        /// <param name="cacheItemPriority">Initial value of the CacheItemPriority property.</param>
        public static CachePolicy CreateCachePolicy(global::System.Int64 id, byte cacheItemPriority)
        {
            // Only Id and the priority byte are required. The two nullable expiration columns stay
            // null unless set afterwards.
            CachePolicy cachePolicy = new CachePolicy();
            cachePolicy.Id = id;
            cachePolicy.CacheItemPriority = cacheItemPriority;
            return cachePolicy;
        }

        #endregion

        #region Primitive Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 Id
        {
            get
            {
                return _Id;
            }
            set
            {
                // The Int64 key follows the same rules as Cache.Id: an equal value is a no-op, and
                // the key must not change once the entity is attached.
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
        private global::System.Int64 _Id;
        partial void OnIdChanging(global::System.Int64 value);
        partial void OnIdChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte CacheItemPriority
        {
            get
            {
                return _CacheItemPriority;
            }
            set
            {
                OnCacheItemPriorityChanging(value);
                ReportPropertyChanging("CacheItemPriority");
                // In CachePolicy this byte is named CacheItemPriority, and the internal enum
                // property over it is named Priority.
                _CacheItemPriority = StructuralObject.SetValidValue(value, "CacheItemPriority");
                ReportPropertyChanged("CacheItemPriority");
                OnCacheItemPriorityChanged();
            }
        }
        private byte _CacheItemPriority;
        partial void OnCacheItemPriorityChanging(byte value);
        partial void OnCacheItemPriorityChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.Int64> AbsoluteExpirationAppendage
        {
            get
            {
                return _AbsoluteExpirationAppendage;
            }
            set
            {
                OnAbsoluteExpirationAppendageChanging(value);
                ReportPropertyChanging("AbsoluteExpirationAppendage");
                // For a Nullable Int64, SetValidValue accepts null, so an unset expiration is
                // stored as null rather than zero.
                _AbsoluteExpirationAppendage = StructuralObject.SetValidValue(value, "AbsoluteExpirationAppendage");
                ReportPropertyChanged("AbsoluteExpirationAppendage");
                OnAbsoluteExpirationAppendageChanged();
            }
        }
        private Nullable<global::System.Int64> _AbsoluteExpirationAppendage;
        partial void OnAbsoluteExpirationAppendageChanging(Nullable<global::System.Int64> value);
        partial void OnAbsoluteExpirationAppendageChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.Int64> SlidingExpiration
        {
            get
            {
                return _SlidingExpiration;
            }
            set
            {
                OnSlidingExpirationChanging(value);
                ReportPropertyChanging("SlidingExpiration");
                // Independent of AbsoluteExpirationAppendage. Both may be null at the same time,
                // and neither setter checks the other.
                _SlidingExpiration = StructuralObject.SetValidValue(value, "SlidingExpiration");
                ReportPropertyChanged("SlidingExpiration");
                OnSlidingExpirationChanged();
            }
        }
        private Nullable<global::System.Int64> _SlidingExpiration;
        partial void OnSlidingExpirationChanging(Nullable<global::System.Int64> value);
        partial void OnSlidingExpirationChanged();

        #endregion

        #region Navigation Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("Data", "FK_Policy_1", "Policy")]
        public EntityCollection<Policy> Policies
        {
            get
            {
                // Returns the live EntityCollection of Policy entities at the "Policy" end of
                // FK_Policy_1. Adding or removing items through it changes the relationship, not
                // just a local list.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Policy>("Data.FK_Policy_1", "Policy");
            }
            set
            {
                // A null assignment is ignored. A non-null collection is passed to
                // InitializeRelatedCollection, which attaches a deserialized collection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Policy>("Data.FK_Policy_1", "Policy", value);
                }
            }
        }

        #endregion

        #region Extra Code
    
        internal QuaveRen.Server.Caching.CacheItemPriority Priority
        {
            get
            {
                // Exposes the CacheItemPriority byte as the caching enum. As with the other enum
                // views, a byte with no matching member is returned as an unnamed value.
                return (QuaveRen.Server.Caching.CacheItemPriority)CacheItemPriority;
            }
            set
            {
                CacheItemPriority = (byte)value;
            }
        }

        #endregion
    }

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="Configuration")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class Configuration : EntityObject
    {
        #region Factory Method

        /// <summary>
        /// Create a new Configuration object.
        /// </summary>
        /// <param name="configurationSection">Initial value of the ConfigurationSection property.</param>
        /// <param name="settings">Initial value of the Settings property.</param>
        public static Configuration CreateConfiguration(byte configurationSection, global::System.String settings)
        {
            // Both columns are required. The byte section doubles as the entity key, so the
            // factory fixes the row's identity.
            Configuration configuration = new Configuration();
            configuration.ConfigurationSection = configurationSection;
            configuration.Settings = settings;
            return configuration;
        }

        #endregion

        #region Primitive Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public byte ConfigurationSection
        {
            get
            {
                return _ConfigurationSection;
            }
            set
            {
                // The key is a single byte, so the Configurations set can hold at most 256 rows,
                // one for each value from 0 to 255. Assigning the same section again is a no-op.
                if (_ConfigurationSection != value)
                {
                    OnConfigurationSectionChanging(value);
                    ReportPropertyChanging("ConfigurationSection");
                    _ConfigurationSection = StructuralObject.SetValidValue(value, "ConfigurationSection");
                    ReportPropertyChanged("ConfigurationSection");
                    OnConfigurationSectionChanged();
                }
            }
        }
        private byte _ConfigurationSection;
        partial void OnConfigurationSectionChanging(byte value);
        partial void OnConfigurationSectionChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String Settings
        {
            get
            {
                return _Settings;
            }
            set
            {
                OnSettingsChanging(value);
                ReportPropertyChanging("Settings");
                // Settings is a non-null string, so assigning null throws. No format is enforced
                // here.
                _Settings = StructuralObject.SetValidValue(value, false, "Settings");
                ReportPropertyChanged("Settings");
                OnSettingsChanged();
            }
        }
        private global::System.String _Settings;
        partial void OnSettingsChanging(global::System.String value);
        partial void OnSettingsChanged();

        #endregion
    
        #region Extra Code
    
        /// <summary>
        /// Maps the key byte to the configuration enum. Setting Section changes the entity key
        /// through ConfigurationSection, so it must only be done before the entity is attached.
        /// </summary>
        internal QuaveRen.Server.Configuration.ConfigurationSection Section
        {
            get
            {
                return (QuaveRen.Server.Configuration.ConfigurationSection)ConfigurationSection;
            }
            set
            {
                ConfigurationSection = (byte)value;
            }
        }

        #endregion
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public partial class ControllerDataContext : ObjectContext
    {
        #region Constructors

        /// <summary>
        /// Initializes a new ControllerDataContext object using the connection string found in the 'ControllerDataContext' section of the application configuration file.
        /// </summary>
        public ControllerDataContext() : 
                base("name=ControllerDataContext", "ControllerDataContext")
        {
            // The "name=" form makes ObjectContext look up the connection string called
            // ControllerDataContext in the application configuration. The second argument selects
            // the ControllerDataContext container. OnContextCreated runs last, after the base
            // constructor has finished.
            OnContextCreated();
        }

        /// <summary>
        /// Initialize a new ControllerDataContext object.
        /// </summary>
        /// <param name="connectionString">the connection string to use for this instance</param>
        public ControllerDataContext(string connectionString):
                base(connectionString, "ControllerDataContext")
        {
            // The connection string is used as given instead of being read from configuration. The
            // container name stays fixed.
            OnContextCreated();
        }
						
        /// <summary>
        /// Initialize a new ControllerDataContext object.
        /// </summary>
        public ControllerDataContext(EntityConnection connection) : 
                base(connection, "ControllerDataContext")
        {
            // Uses an existing EntityConnection rather than opening one from a string. The
            // container name stays fixed.
            OnContextCreated();
        }

        #endregion

        #region Partial Methods

        /// <summary>
        /// If no other part of this partial class implements this hook, the calls in the three
        /// constructors are removed.
        /// </summary>
        partial void OnContextCreated();

        #endregion

        #region ObjectSet Properties
    
        /// <summary>
        /// Returns the set of Cache objects in the container.
        /// </summary>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.CreateObjectSet"/>
        public ObjectSet<Cache> Caches
        {
            get
            {
                // The set is created on first access and cached in the field, so later reads in
                // the same context return the same ObjectSet instance.
                if ((_Caches == null))
                {
                    // The string must match the entity set name in the model. AddToCaches uses the
                    // same name.
                    _Caches = CreateObjectSet<Cache>("Caches");
                }
                return _Caches;
            }
        }
        private ObjectSet<Cache> _Caches;
    
        /// <summary>
        /// Returns the set of Configuration objects in the container.
        /// </summary>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.CreateObjectSet"/>
        public ObjectSet<Configuration> Configurations
        {
            get
            {
                if ((_Configurations == null))
                {
                    _Configurations = CreateObjectSet<Configuration>("Configurations");
                }
                return _Configurations;
            }
        }
        private ObjectSet<Configuration> _Configurations;
    
        /// <summary>
        /// Returns the set of Agent objects in the container.
        /// </summary>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.CreateObjectSet"/>
        public ObjectSet<Agent> Agents
        {
            get
            {
                if ((_Agents == null))
                {
                    _Agents = CreateObjectSet<Agent>("Agents");
                }
                return _Agents;
            }
        }
        private ObjectSet<Agent> _Agents;
    
        /// <summary>
        /// Returns the set of License objects in the container.
        /// </summary>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.CreateObjectSet"/>
        public ObjectSet<License> Licenses
        {
            get
            {
                if ((_Licenses == null))
                {
                    _Licenses = CreateObjectSet<License>("Licenses");
                }
                return _Licenses;
            }
        }
        private ObjectSet<License> _Licenses;

        #endregion
        #region AddTo Methods
    
        /// <summary>
        /// Adds the Cache object to the Caches entity set.
        /// </summary>
        /// <param name="cache">The new item being inserted into the collection.</param>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.AddObject"/>
        public void AddToCaches(Cache cache)
        {
            // AddObject puts the entity into the Added state in this context. The row is only
            // inserted when SaveChanges is called on the same context.
            base.AddObject("Caches", cache);
        }
    
        /// <summary>
        /// Adds the Configuration object to the Configurations entity set.
        /// </summary>
        /// <param name="configuration">The new item being inserted into the collection.</param>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.AddObject"/>
        public void AddToConfigurations(Configuration configuration)
        {
            // Because ConfigurationSection is the key, adding a second Configuration with a
            // section value that is already tracked in this context is refused by AddObject.
            base.AddObject("Configurations", configuration);
        }
    
        /// <summary>
        /// Adds the Agent object to the Agents entity set.
        /// </summary>
        /// <param name="agent">The new item being inserted into the collection.</param>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.AddObject"/>
        public void AddToAgents(Agent agent)
        {
            // The Agent is added with whatever License relationship it already carries.
            base.AddObject("Agents", agent);
        }
    
        /// <summary>
        /// Adds the License object to the Licenses entity set.
        /// </summary>
        /// <param name="license">The new item being inserted into the collection.</param>
        /// <seealso cref="global::System.Data.Objects.ObjectContext.AddObject"/>
        public void AddToLicenses(License license)
        {
            // As with the other AddTo methods, nothing is written to the store until SaveChanges.
            base.AddObject("Licenses", license);
        }

        #endregion
    }

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Data", Name="License")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class License : EntityObject
    {
        #region Factory Method

        /// <summary>
        /// Create a new License object.
        /// </summary>
        /// <param name="productKey">Initial value of the ProductKey property.</param>
        /// <param name="activationNumber">Initial value of the ActivationNumber property.</param>
        /// <param name="licenseKey">Initial value of the LicenseKey property.</param>
        public static License CreateLicense(global::System.String productKey, global::System.String activationNumber, global::System.String licenseKey)
        {
            // All three strings are required and non-null. ProductKey is the entity key, so it
            // identifies the License.
            License license = new License();
            license.ProductKey = productKey;
            license.ActivationNumber = activationNumber;
            license.LicenseKey = licenseKey;
            return license;
        }

        #endregion

        #region Primitive Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String ProductKey
        {
            get
            {
                return _ProductKey;
            }
            set
            {
                // The string != operator compares by content (ordinal), so assigning an equal but
                // separate string instance is a no-op.
                if (_ProductKey != value)
                {
                    OnProductKeyChanging(value);
                    ReportPropertyChanging("ProductKey");
                    // A null ProductKey is rejected, so a License key can never be null.
                    _ProductKey = StructuralObject.SetValidValue(value, false, "ProductKey");
                    ReportPropertyChanged("ProductKey");
                    OnProductKeyChanged();
                }
            }
        }
        private global::System.String _ProductKey;
        partial void OnProductKeyChanging(global::System.String value);
        partial void OnProductKeyChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String ActivationNumber
        {
            get
            {
                return _ActivationNumber;
            }
            set
            {
                OnActivationNumberChanging(value);
                ReportPropertyChanging("ActivationNumber");
                // Same non-null rule as the other License strings. The setter has no equality
                // check, so reassigning the same value still fires the hooks.
                _ActivationNumber = StructuralObject.SetValidValue(value, false, "ActivationNumber");
                ReportPropertyChanged("ActivationNumber");
                OnActivationNumberChanged();
            }
        }
        private global::System.String _ActivationNumber;
        partial void OnActivationNumberChanging(global::System.String value);
        partial void OnActivationNumberChanged();
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String LicenseKey
        {
            get
            {
                return _LicenseKey;
            }
            set
            {
                OnLicenseKeyChanging(value);
                ReportPropertyChanging("LicenseKey");
                // A null LicenseKey throws. Any non-null string, including an empty one, is stored
                // unchanged.
                _LicenseKey = StructuralObject.SetValidValue(value, false, "LicenseKey");
                ReportPropertyChanged("LicenseKey");
                OnLicenseKeyChanged();
            }
        }
        private global::System.String _LicenseKey;
        partial void OnLicenseKeyChanging(global::System.String value);
        partial void OnLicenseKeyChanged();

        #endregion

        #region Navigation Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("Data", "FK_Agent_0", "Agent")]
        public EntityCollection<Agent> Agents
        {
            get
            {
                // This is the other end of FK_Agent_0 from Agent.License, so one License can have
                // many Agents. Adding an Agent here sets that Agent's License, and the reverse
                // also holds.
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<Agent>("Data.FK_Agent_0", "Agent");
            }
            set
            {
                // A null assignment is ignored. A non-null collection is attached through
                // InitializeRelatedCollection.
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<Agent>("Data.FK_Agent_0", "Agent", value);
                }
            }
        }

        #endregion
    }
}
