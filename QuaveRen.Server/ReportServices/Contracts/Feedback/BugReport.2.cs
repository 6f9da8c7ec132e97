/*
 * Feedback report that adds data, model state, an error id and a stack trace, all as strings;
 * sealed, and listed as a known subtype of FeedbackReport.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Feedback
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public sealed class BugReport : FeedbackReport
    {
        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public string ModelState { get; set; }

        [DataMember]
        public string ErrorId { get; set; }

        [DataMember]
        public string StackTrace { get; set; }
    }
}
