using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a semantic model version description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public sealed class SemanticModelVersionDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets a semantic model version.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets a  semantic model version comment.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Comment { get; set; }
    }
}
