/*
 * Serializable journal record pairing a Guid Id and an accession code with priority, status, merge
 * policy, scheduled time, a Job and a Details byte array. JournalEntryHandle carries just Id and
 * accession code.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntry
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string AccessionCode { get; set; }

        [DataMember]
        public JournalEntryPriority Priority { get; set; }

        [DataMember]
        public JournalEntryStatus Status { get; set; }

        [DataMember]
        public MergePolicy MergePolicy { get; set; }

        [DataMember]
        public DateTime ScheduledTime { get; set; }

        [DataMember]
        public Job Job { get; set; }

        [DataMember]
        public byte[] Details { get; set; }
    }
}
