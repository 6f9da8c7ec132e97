using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Feedback
{
	/// <summary>
	/// Base user feedback message. BugReport is listed as a known type so it can be sent where
	/// FeedbackReport is declared.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
	[KnownType(typeof(BugReport))]
    public class FeedbackReport
    {
        public FeedbackReport() {}

        /// <summary>
        /// the title of the feedback report.
        /// </summary>
        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// a full description report supplied by the user.
        /// </summary>
        [DataMember]
        public string UserDescription { get; set; }

        /// <summary>
        /// the client's email address for reporting purposes.
        /// </summary>
        [DataMember]
        public string UserEmail { get; set; }
    }

    /// <summary>
    /// Adds diagnostic text to feedback. ErrorId ties the report to a server error. All members are
    /// plain strings, so callers must turn state and traces into text before sending.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class BugReport : FeedbackReport
    {
        public BugReport()
        {
        }

        /// <summary>
        /// A composite data from the server and client that provides information about the state of the system, use for debugging.
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// The serialized MVC controller ModelStateDictionary.
        /// </summary>
        [DataMember]
        public string ModelState { get; set; }

        /// <summary>
        /// The UiD assigned to the original server error, used to correspond the feedback with a server error.
        /// </summary>
        [DataMember]
        public string ErrorId { get; set; }

        /// <summary>
        /// A server-side trace that caused the error.
        /// </summary>
        [DataMember]
        public string StackTrace { get; set; }
    }
}
