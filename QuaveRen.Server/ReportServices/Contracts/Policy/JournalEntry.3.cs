using System.Runtime.Serialization;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// One journal record of a render job: its priority, status, scheduled time, render options and
    /// execution details.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntry
    {
        public JournalEntry() { }
        /// <summary>
        /// The journal entry identifier.
        /// </summary>
        [DataMember]
        public string Id { get; set; }
        /// <summary>
        /// The journal entry accession code.
        /// </summary>
        [DataMember]
        public string AccessionCode { get; set; }
        /// <summary>
        /// The job priority level.
        /// </summary>
        [DataMember]
        public JournalEntryPriority EntryPriority { get; set; }
        /// <summary>
        /// The job execution status.
        /// </summary>
        [DataMember]
        public JournalEntryStatus EntryStatus { get; set; }
        /// <summary>
        /// The job scheduled execution time.
        /// </summary>
        [DataMember]
        public System.DateTime ScheduledTime { get; set; }
        /// <summary>
        /// The render job parameters.
        /// </summary>
        [DataMember]
        public RenderOptions Job { get; set; }
        /// <summary>
        /// The journal entry execution details.
        /// </summary>
        [DataMember]
        public JournalEntryDetails Details { get; set; }
    }

    /// <summary>
    /// Every member is optional, so any of them may be absent and deserialize as null.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class JournalEntryDetails
    {
        public JournalEntryDetails() { }       
        /// <summary>
        /// The primary URL of the executed input item.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string PrimaryUrl {get; set;}
        /// <summary>
        /// The exception details.
        /// </summary>
        [DataMember(IsRequired = false)]
        public Errors.ExceptionDetail ExceptionDetails
        {
            // Uses the contract's own ExceptionDetail, not the WCF type.
            get; set;
        }
        /// <summary>
        /// The document report parameters.
        /// </summary>
        [DataMember(IsRequired=false)]
        public ReportParameter[] ReportParameters
        {
            // The report parameters the document was produced with.
            get; set;
        }
    }
}
