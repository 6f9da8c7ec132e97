/*
 * Describes a semantic model with its version, description, current comment and the number of
 * reports.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class SemanticModelDescription : ItemDescription
    {
        [DataMember]
        public int Version { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// IsRequired here and on ReportCount makes deserialization fail if either element is
        /// absent; Version and Description may be missing.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string CurrentComment { get; set; }

        [DataMember(IsRequired = true)]
        public int ReportCount { get; set; }
    }
}
