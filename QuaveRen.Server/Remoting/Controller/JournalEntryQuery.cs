/*
 * Query contracts for journal entries built on an empty polymorphic base. SingleJournalEntryQuery
 * adds a required Guid Id and is extended by the details query here and by the status, task-fault
 * and URI queries; JournalEntryJobQuery selects by accession code instead.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// KnownType lets a member typed as JournalEntryQuery carry these subclasses on the wire; a
    /// subclass absent from this list fails to serialize when sent as the base type.
    /// </summary>
    [KnownType(typeof (JournalEntryUriQuery))]
    [KnownType(typeof (JournalEntryDetailsQuery))]
    [KnownType(typeof (JournalEntryJobQuery))]
    [KnownType(typeof (JournalEntryStatusQuery))]
    [KnownType(typeof (JournalEntryTaskFaultQuery))]
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryQuery
    {
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class SingleJournalEntryQuery : JournalEntryQuery
    {
        /// <summary>
        /// IsRequired makes deserialization fail when Id is absent from the message.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid Id { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryDetailsQuery : SingleJournalEntryQuery
    {
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryHandle
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string AccessionCode { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryJobQuery : JournalEntryQuery
    {
        [DataMember]
        public string AccessionCode { get; set; }
    }
}
