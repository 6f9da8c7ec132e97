using QuaveRen.Server.Journal;
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Represents an entry in the Policy journal.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class JournalEntry
    {
        /// <summary>
        /// Gets or sets a unique id.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets an accession code for this entry.
        /// </summary>
        [DataMember]
        public string AccessionCode { get; set; }

        /// <summary>
        /// Gets or sets priority of entry.
        /// </summary>
        [DataMember]
        public JournalEntryPriority EntryPriority { get; set; }

        /// <summary>
        /// Gets or sets status of entry.
        /// </summary>
        [DataMember]
        public JournalEntryStatus EntryStatus { get; set; }

        /// <summary>
        /// Gets or sets creation time of entry.
        /// </summary>
        [DataMember]
        public DateTime ScheduledTime { get; set; }

        /// <summary>
        /// Gets or sets serialized job object.
        /// </summary>
        [DataMember]
        public RenderOptions Job { get; set; }

        /// <summary>
        /// Gets or sets various entry information.
        /// </summary>
        [DataMember]
        public JournalEntryDetails Details { get; set; }
    }
}
