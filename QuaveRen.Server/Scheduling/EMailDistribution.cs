using System.Runtime.Serialization;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.Scheduling
{
    /// <summary>
    /// Represents a distribution channel that uses SMTP service to send a document.
    /// </summary>
    [DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    public class EMailDistribution : DistributionMethod
    {
            /// <summary>
            /// Message recepients.
            /// </summary>
            [DataMember]
            public string[] To { get; set; }

            /// <summary>
            /// Message subject.
            /// </summary>
            [DataMember]
            public string Subject { get; set; }

            /// <summary>
            /// Message body.
            /// </summary>
            [DataMember]
            public string MessageBody { get; set; }

            /// <summary>
            /// Send as Link in an e-mail.
            /// </summary>
            [DataMember]
            public bool AsLink { get; set; }

            /// <summary>
            /// Send as Attachment with an e-mail.
            /// </summary>
            [DataMember]
            public bool AsAttachment { get; set; }

            /// <summary>
            /// The base URI.
            /// </summary>
            [DataMember]
            public string BaseUri { get; set; }

            /// <summary>
            /// The attachment name.
            /// </summary>
            [DataMember]
            public string AttachmentTemplate { get; set; }
    }
}
