using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a semantic model draft description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class SemanticModelDraftDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets the user who last modifies the semantic model draft.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string User { get; set; }
    }
}
