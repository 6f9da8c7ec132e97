using QuaveRen.Server.Journal;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Represents a template of the future journal entry.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class JournalEntryTemplate
    {
        /// <summary>
        /// Gets or sets a journal entry priority.
        /// </summary>
        [DataMember]
        public JournalEntryPriority EntryPriority { get; set; }

        /// <summary>
        /// Gets or sets to be scheduled report job configuration.
        /// </summary>
        [DataMember]
        public RenderOptions Job { get; set; }
    }
}
