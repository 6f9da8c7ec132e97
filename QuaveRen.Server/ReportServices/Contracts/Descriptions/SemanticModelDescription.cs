using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a semantic model description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class SemanticModelDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets a semantic model version.
        /// </summary>
        [DataMember]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets an optional description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the current version comment.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string CurrentComment { get; set; }

        /// <summary>
        /// Gets or sets the count of reports associated with the semantic model.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int ReportCount { get; set; }
    }
}
