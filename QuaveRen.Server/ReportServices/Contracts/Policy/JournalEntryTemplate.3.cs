/*
 * Policy journal settings, meaning the priority and render job that a Policy stores in its
 * JournalEntry member. Unlike a journal entry, it has no id, status or execution details.
 */
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryTemplate
    {
        public JournalEntryTemplate() { }
        /// <summary>
        /// The job priority level.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public JournalEntryPriority EntryPriority { get; set; }
        /// <summary>
        /// The render job parameters.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public RenderOptions Job { get; set; }
    }
}
