/*
 * Describes an e-mail distribution as a data contract derived from DistributionMethod, carrying
 * recipients, subject, body, a base URI, an attachment template and two independent link and
 * attachment flags.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public class EMailDistribution : DistributionMethod
    {
        /// <summary>
        /// No member is required, so a missing element deserializes as null or false.
        /// </summary>
        [DataMember] public string[] To { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string MessageBody { get; set; }
        [DataMember] public bool AsLink { get; set; }
        [DataMember] public bool AsAttachment { get; set; }
        [DataMember] public string BaseUri { get; set; }
        [DataMember] public string AttachmentTemplate { get; set; }
    }
}
