/*
 * Subset of JournalEntry fields (accession code, priority and Job) without Id, status or time;
 * Policy embeds it as its JournalEntry member.
 */
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryTemplate
    {
        [DataMember]
        public string AccessionCode { get; set; }

        [DataMember]
        public JournalEntryPriority Priority { get; set; }

        [DataMember]
        public Job Job { get; set; }
    }
}
