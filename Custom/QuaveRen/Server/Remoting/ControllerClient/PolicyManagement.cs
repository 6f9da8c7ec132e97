using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace QuaveRen.Server.Remoting.ControllerClient {
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="CachePolicy", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class CachePolicy : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private System.Nullable<System.TimeSpan> AbsoluteExpirationAppendageField;
        
        private CacheItemPriority PriorityField;
        
        private System.Nullable<System.TimeSpan> SlidingExpirationField;
        
        [DataMember]
        internal System.Nullable<System.TimeSpan> AbsoluteExpirationAppendage
        {
            get {
                return this.AbsoluteExpirationAppendageField;
            }
            set {
                this.AbsoluteExpirationAppendageField = value;
            }
        }

        [DataMember]
        internal CacheItemPriority Priority
        {
            get {
                return this.PriorityField;
            }
            set {
                this.PriorityField = value;
            }
        }

        [DataMember]
        internal System.Nullable<System.TimeSpan> SlidingExpiration
        {
            get {
                return this.SlidingExpirationField;
            }
            set {
                this.SlidingExpirationField = value;
            }
        }

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="Distribution", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    [KnownType(typeof(EMailDistribution))]
    [KnownType(typeof(FileShareDistribution))]
    [KnownType(typeof(DistributionChain))]
    internal class Distribution : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="JournalEntryTemplate", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class JournalEntryTemplate : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private string AccessionCodeField;
        
        private Job JobField;
        
        private JournalEntryPriority PriorityField;

        [DataMember]
        internal string AccessionCode
        {
            get {
                return this.AccessionCodeField;
            }
            set {
                this.AccessionCodeField = value;
            }
        }

        [DataMember]
        internal Job Job
        {
            get {
                return this.JobField;
            }
            set {
                this.JobField = value;
            }
        }

        [DataMember]
        internal JournalEntryPriority Priority
        {
            get {
                return this.PriorityField;
            }
            set {
                this.PriorityField = value;
            }
        }

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="Policy", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class Policy : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private CachePolicy CachePolicyField;
        
        private string CreatedByField;
        
        private System.DateTime CreationDateField;
        
        private Distribution DistributionField;
        
        private System.Guid IdField;
        
        private JournalEntryTemplate JournalEntryField;
        
        private string ModifiedByField;
        
        private System.DateTime ModifiedDateField;
        
        private string NameField;
        
        private PolicyType PolicyTypeField;
        
        private Schedule ScheduleField;
        
        private string SharedPolicyTemplateIdField;
        
        private string TargetIdField;
        
        [DataMember]
        internal CachePolicy CachePolicy
        {
            get {
                return this.CachePolicyField;
            }
            set {
                this.CachePolicyField = value;
            }
        }

        [DataMember]
        internal string CreatedBy
        {
            get {
                return this.CreatedByField;
            }
            set {
                this.CreatedByField = value;
            }
        }

        [DataMember]
        internal System.DateTime CreationDate
        {
            get {
                return this.CreationDateField;
            }
            set {
                this.CreationDateField = value;
            }
        }

        [DataMember]
        internal Distribution Distribution
        {
            get {
                return this.DistributionField;
            }
            set {
                this.DistributionField = value;
            }
        }

        [DataMember]
        internal System.Guid Id
        {
            get {
                return this.IdField;
            }
            set {
                this.IdField = value;
            }
        }

        [DataMember]
        internal JournalEntryTemplate JournalEntry
        {
            get {
                return this.JournalEntryField;
            }
            set {
                this.JournalEntryField = value;
            }
        }

        [DataMember]
        internal string ModifiedBy
        {
            get {
                return this.ModifiedByField;
            }
            set {
                this.ModifiedByField = value;
            }
        }

        [DataMember]
        internal System.DateTime ModifiedDate
        {
            get {
                return this.ModifiedDateField;
            }
            set {
                this.ModifiedDateField = value;
            }
        }

        [DataMember]
        internal string Name
        {
            get {
                return this.NameField;
            }
            set {
                this.NameField = value;
            }
        }

        [DataMember]
        internal PolicyType PolicyType
        {
            get {
                return this.PolicyTypeField;
            }
            set {
                this.PolicyTypeField = value;
            }
        }

        [DataMember]
        internal Schedule Schedule
        {
            get {
                return this.ScheduleField;
            }
            set {
                this.ScheduleField = value;
            }
        }

        [DataMember]
        internal string SharedPolicyTemplateId
        {
            get {
                return this.SharedPolicyTemplateIdField;
            }
            set {
                this.SharedPolicyTemplateIdField = value;
            }
        }

        [DataMember]
        internal string TargetId
        {
            get {
                return this.TargetIdField;
            }
            set {
                this.TargetIdField = value;
            }
        }

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="PolicyQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    [KnownType(typeof(PolicyHistoryQuery))]
    [KnownType(typeof(PolicyInstanceQuery))]
    [KnownType(typeof(TemplatePolicyQuery))]
    [KnownType(typeof(TargetPolicyQuery))]
    [KnownType(typeof(TemplatePolicyCountQuery))]
    [KnownType(typeof(PolicyComparsionQuery))]
    internal class PolicyQuery : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="PolicyInstanceQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class PolicyInstanceQuery : PolicyQuery {
        
        private System.Guid IdField;

        [DataMember(IsRequired=true)]
        internal System.Guid Id {
            get {
                return this.IdField;
            }
            set {
                this.IdField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="PolicyComparsionQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class PolicyComparsionQuery : PolicyQuery {
        
        private Policy PolicyField;

        [DataMember(IsRequired=true)]
        internal Policy Policy {
            get {
                return this.PolicyField;
            }
            set {
                this.PolicyField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="TargetPolicyQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class TargetPolicyQuery : PolicyQuery {
        
        private string TargetIdField;

        [DataMember(IsRequired=true)]
        internal string TargetId {
            get {
                return this.TargetIdField;
            }
            set {
                this.TargetIdField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="TemplatePolicyCountQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class TemplatePolicyCountQuery : PolicyQuery {
        
        private string TemplateIdField;

        [DataMember(IsRequired=true)]
        internal string TemplateId {
            get {
                return this.TemplateIdField;
            }
            set {
                this.TemplateIdField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="TemplatePolicyQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class TemplatePolicyQuery : PolicyQuery {
        
        private string TemplateIdField;

        [DataMember(IsRequired=true)]
        internal string TemplateId {
            get {
                return this.TemplateIdField;
            }
            set {
                this.TemplateIdField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="PolicyHistoryQuery", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class PolicyHistoryQuery : PolicyQuery {
        
        private string[] PolicyIdsField;
        
        private string TargetIdField;

        [DataMember]
        internal string[] PolicyIds {
            get {
                return this.PolicyIdsField;
            }
            set {
                this.PolicyIdsField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal string TargetId {
            get {
                return this.TargetIdField;
            }
            set {
                this.TargetIdField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="DistributionChain", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class DistributionChain : Distribution {
        
        private Distribution[] ItemsField;

        [DataMember]
        internal Distribution[] Items {
            get {
                return this.ItemsField;
            }
            set {
                this.ItemsField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="EMailDistribution", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class EMailDistribution : Distribution {
        
        private bool AsAttachmentField;
        
        private bool AsLinkField;
        
        private string AttachmentTemplateField;
        
        private string BaseUriField;
        
        private string MessageBodyField;
        
        private string SubjectField;
        
        private string[] ToField;

        [DataMember]
        internal bool AsAttachment {
            get {
                return this.AsAttachmentField;
            }
            set {
                this.AsAttachmentField = value;
            }
        }

        [DataMember]
        internal bool AsLink {
            get {
                return this.AsLinkField;
            }
            set {
                this.AsLinkField = value;
            }
        }

        [DataMember]
        internal string AttachmentTemplate {
            get {
                return this.AttachmentTemplateField;
            }
            set {
                this.AttachmentTemplateField = value;
            }
        }

        [DataMember]
        internal string BaseUri {
            get {
                return this.BaseUriField;
            }
            set {
                this.BaseUriField = value;
            }
        }

        [DataMember]
        internal string MessageBody {
            get {
                return this.MessageBodyField;
            }
            set {
                this.MessageBodyField = value;
            }
        }

        [DataMember]
        internal string Subject {
            get {
                return this.SubjectField;
            }
            set {
                this.SubjectField = value;
            }
        }

        [DataMember]
        internal string[] To {
            get {
                return this.ToField;
            }
            set {
                this.ToField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="FileShareDistribution", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class FileShareDistribution : Distribution {
        
        private ExistingFileBehavior ExistingBehaviorField;
        
        private FileExtensionBehavior ExtensionBehaviorField;
        
        private string FileNameField;
        
        private string PasswordField;
        
        private string PathField;
        
        private string UserField;

        [DataMember]
        internal ExistingFileBehavior ExistingBehavior {
            get {
                return this.ExistingBehaviorField;
            }
            set {
                this.ExistingBehaviorField = value;
            }
        }

        [DataMember]
        internal FileExtensionBehavior ExtensionBehavior {
            get {
                return this.ExtensionBehaviorField;
            }
            set {
                this.ExtensionBehaviorField = value;
            }
        }

        [DataMember]
        internal string FileName {
            get {
                return this.FileNameField;
            }
            set {
                this.FileNameField = value;
            }
        }

        [DataMember]
        internal string Password {
            get {
                return this.PasswordField;
            }
            set {
                this.PasswordField = value;
            }
        }

        [DataMember]
        internal string Path {
            get {
                return this.PathField;
            }
            set {
                this.PathField = value;
            }
        }

        [DataMember]
        internal string User {
            get {
                return this.UserField;
            }
            set {
                this.UserField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="Job", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class Job : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private Task[] TasksField;

        [DataMember]
        internal Task[] Tasks {
            get {
                return this.TasksField;
            }
            set {
                this.TasksField = value;
            }
        }

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="Task", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class Task : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private string AccessionCodeField;
        
        private Dictionary<string, string> DefinitionField;
        
        private System.Guid IdField;

        [DataMember]
        internal string AccessionCode {
            get {
                return this.AccessionCodeField;
            }
            set {
                this.AccessionCodeField = value;
            }
        }

        [DataMember]
        internal Dictionary<string, string> Definition {
            get {
                return this.DefinitionField;
            }
            set {
                this.DefinitionField = value;
            }
        }

        [DataMember]
        internal System.Guid Id {
            get {
                return this.IdField;
            }
            set {
                this.IdField = value;
            }
        }

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
}
