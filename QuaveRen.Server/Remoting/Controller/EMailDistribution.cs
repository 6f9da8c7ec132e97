#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Represents a distribution based on e-mail delivery.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class EMailDistribution : Distribution
    {
        #region Public properties

        /// <summary>
        /// Gets or sets a list of recipients.
        /// </summary>
        [DataMember]
        public string[] To { get; set; }

        /// <summary>
        /// Gets or sets the subject.
        /// </summary>
        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the message body.
        /// </summary>
        [DataMember]
        public string MessageBody { get; set; }

        /// <summary>
        /// Gets or sets flag denoting if the report should be sent as a link.
        /// </summary>
        [DataMember]
        public bool AsLink { get; set; }

        /// <summary>
        /// Gets or sets flag denoting if the report should be sent as an attachment.
        /// </summary>
        [DataMember]
        public bool AsAttachment { get; set; }

        /// <summary>
        /// Gets or sets base URI for use when the report is sent as a link.
        /// </summary>
        /// <remarks>
        /// For example, http://localhost/QuaveRenViewer/viewer.aspx.
        /// ID of the report and the viewer configuration is appended to the base URI automatically.
        /// </remarks>
        [DataMember]
        public string BaseUri { get; set; }

        /// <summary>
        /// Gets or sets the subject when the report is sent as an attachment.
        /// </summary>
        [DataMember]
        public string AttachmentTemplate { get; set; }

        #endregion Public properties
    }
}
