using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a report model draft stored by the report service.
    /// </summary>
    [DataContract(Namespace="http://schemas.datadynamics.com/quaverenserver")]
    public class SemanticModelDraftDescription : ItemDescription
    {
        /// <summary>
        /// Maps to StorageType.ModelDraft. A message missing User fails to deserialize.
        /// </summary>
        public SemanticModelDraftDescription() { }        
        /// <summary>
        /// The user that created the draft.
        /// </summary>
        [DataMember(IsRequired=true)]
        public string User { get; set; }
    }
}
