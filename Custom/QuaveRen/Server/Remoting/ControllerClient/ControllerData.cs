/*
 * Declares WCF data contracts for DataContractSerializer, with explicit contract names and
 * namespaces so the XML matches the service's. Each class implements IExtensibleDataObject, so
 * elements it does not declare are kept, not dropped. Only AgentState and AgentRegistration
 * declare members; the others carry all their content through ExtensionData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

// The data contracts of ControllerService that its other files name but do not hold. AgentState and
// AgentRegistration carry the members the installer sends; the rest appear only in operation
// signatures the installer never calls. Names and namespaces are those of the controller's own
// contracts (QuaveRen.Server.Remoting.Controller).
namespace QuaveRen.Server.Remoting.ControllerClient {
    /// <summary>
    /// This namespace differs from AgentRegistration's. Each contract must keep the exact namespace
    /// the service uses, or its elements no longer match.
    /// </summary>
    [DataContract(Name="AgentState", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class AgentState : object, IExtensibleDataObject {
        /// <summary>
        /// With no Name or Order set, each member is written under its property name, in
        /// alphabetical order: Id, Properties, Status. Internal members are serialized because they
        /// carry DataMember.
        /// </summary>
        [DataMember]
        internal string Id { get; set; }

        [DataMember]
        internal AgentStatus Status { get; set; }

        /// <summary>
        /// A null dictionary is written as a nil element, not as an empty collection.
        /// </summary>
        [DataMember]
        internal Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Not a data member. The serializer fills it with unknown elements when reading and writes
        /// them back when writing, so a state that is read and sent again keeps them.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="AgentRegistration", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class AgentRegistration : object, IExtensibleDataObject {
        [DataMember]
        internal string Id { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Declares no members, so every child element of a received fault lands in ExtensionData.
    /// </summary>
    [DataContract(Name="AgentIsNotRegisteredFault", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class AgentIsNotRegisteredFault : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="AgentCache", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class AgentCache : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="Cache", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class Cache : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// The only contract in this file in the runner namespace; the others use the controller or
    /// schemas namespace.
    /// </summary>
    [DataContract(Name="Expiration", Namespace="http://www.datadynamics.com/quaveren.server/runner")]
    internal class Expiration : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="JournalEntry", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class JournalEntry : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="JournalEntryHandle", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class JournalEntryHandle : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="JournalEntryQuery", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class JournalEntryQuery : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="JournalEntryQueryResult", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class JournalEntryQueryResult : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="PolicyQueryResult", Namespace="http://schemas.datadynamics.com/quaverenserver")]
    internal class PolicyQueryResult : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="Day", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class Day : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name="Termination", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class Termination : object, IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
