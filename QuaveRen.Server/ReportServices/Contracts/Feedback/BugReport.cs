using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Feedback
{
    /// <summary>
    /// Represents a bug report when any error occurs.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public sealed class BugReport : FeedbackReport
    {
        /// <summary>
        /// Gets or sets the data of the error.
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// Gets or sets the information about the application environment
        /// at the moment of the error detection.
        /// </summary>
        [DataMember]
        public string ModelState { get; set; }

        /// <summary>
        /// Gets or sets the internal reference code
        /// helping to search the log entry relating to this error.
        /// </summary>
        [DataMember]
        public string ErrorId { get; set; }

        /// <summary>
        /// Gets or sets the stack trace for the start point of ASP.Net pipeline to current moment.
        /// </summary>
        [DataMember]
        public string StackTrace { get; set; }
    }
}
