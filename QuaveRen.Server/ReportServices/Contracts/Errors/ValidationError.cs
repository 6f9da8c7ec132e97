using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// Represents a validation errors.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ValidationError : Error
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationError" /> class.
        /// </summary>
        public ValidationError()
        {
            // The data contract serializer does not run this constructor, so on a received
            // instance either list is null when it was absent from the message.
            Warnings = new NoticeType();
            Errors = new NoticeType();
        }

        /// <summary>
        /// Gets or sets the warning notices.
        /// </summary>
        /// <value>The warning notices.</value>
        [DataMember]
        public NoticeType Warnings { get; set; }

        /// <summary>
        /// Gets or sets the error notices.
        /// </summary>
        /// <value>The error notices.</value>
        [DataMember]
        public NoticeType Errors { get; set; }
    }
}
