/*
 * Describes a model draft owned by a User, which must be present when deserializing;
 * GetStorageType maps it to ModelDraft.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class SemanticModelDraftDescription : ItemDescription
    {
        [DataMember(IsRequired = true)]
        public string User { get; set; }
    }
}
