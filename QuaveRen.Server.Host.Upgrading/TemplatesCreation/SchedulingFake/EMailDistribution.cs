/*
 * Data-contract settings for email distribution: recipients, subject, body, link and attachment
 * flags, and a base URI. It uses the same contract namespace as the other SchedulingFake types.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.SchedulingFake
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Scheduling")]
    [Obsolete]
    public class EMailDistribution : DistributionMethod
    {
        [DataMember]
        public string[] To { get; set; }

        [DataMember]
        public string Subject { get; set; }
        
        [DataMember]
        public string MessageBody { get; set; }

        [DataMember]
        public bool AsLink { get; set; }

        [DataMember]
        public bool AsAttachment { get; set; }

        [DataMember]
        public string BaseUri { get; set; }
    }
}
