using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a report model stored by the report service.
    /// </summary>
    [DataContract(Namespace="http://schemas.datadynamics.com/quaverenserver")]
    public class SemanticModelDescription : ItemDescription
    {
        /// <summary>
        /// Maps to StorageType.Smdl. CurrentComment and ReportCount are required, so incoming data
        /// lacking either fails to deserialize. Version and Description may be omitted and default
        /// to 0 and null.
        /// </summary>
        public SemanticModelDescription() { }
        /// <summary>
        /// The report model version number.
        /// </summary>
        [DataMember]
        public int Version { get; set; }
        /// <summary>
        /// Gets and sets the report model description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// Gets and sets the current comment by which the client adds information about the recent changes made in the report model.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string CurrentComment { get; set; }
        /// <summary>
        /// Gets the report count.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int ReportCount { get; set; }
    }
}
