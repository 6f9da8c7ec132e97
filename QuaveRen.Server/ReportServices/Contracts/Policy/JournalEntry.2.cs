/*
 * Describes one journal entry: an id and accession code, priority and status, the scheduled time,
 * the render job as RenderOptions, and details with a primary URL, exception detail and report
 * parameters. PolicyHistoryEntry carries one of these per history row.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class JournalEntry
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string AccessionCode { get; set; }

        [DataMember]
        public JournalEntryPriority EntryPriority { get; set; }

        [DataMember]
        public JournalEntryStatus EntryStatus { get; set; }

        [DataMember]
        public DateTime ScheduledTime { get; set; }

        [DataMember]
        public RenderOptions Job { get; set; }

        [DataMember]
        public JournalEntryDetails Details { get; set; }
    }
}
