/*
 * Carries the title, description and email a user enters with feedback; BugReport is registered as
 * a known type so a bug report can be sent wherever this base type is declared.
 */
using System.Runtime.Serialization;


namespace QuaveRen.Server.ReportServices.Contracts.Feedback
{
    /// <summary>
    /// Represents a report when any error occurs.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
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
