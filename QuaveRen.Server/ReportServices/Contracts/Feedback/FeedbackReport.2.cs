/*
 * Base feedback payload with a title, the user's text and contact email; KnownType lets a
 * BugReport be sent wherever FeedbackReport is declared.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Feedback
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    [KnownType(typeof(BugReport))]
    public class FeedbackReport
    {
        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string UserDescription { get; set; }

        [DataMember]
        public string UserEmail { get; set; }
    }
}
