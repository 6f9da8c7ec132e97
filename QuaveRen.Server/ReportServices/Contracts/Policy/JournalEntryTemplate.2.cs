/*
 * Priority and render options that a Policy holds as its JournalEntry template.
 */
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class JournalEntryTemplate
    {
        [DataMember]
        public JournalEntryPriority EntryPriority { get; set; }

        [DataMember]
        public RenderOptions Job { get; set; }
    }
}
