/*
 * Describes one saved model version; the class is sealed, and Version and Comment are both
 * required, so deserialization fails when either is missing.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public sealed class SemanticModelVersionDescription : ItemDescription
    {
        [DataMember(IsRequired = true)]
        public int Version { get; set; }

        [DataMember(IsRequired = true)]
        public string Comment { get; set; }
    }
}
