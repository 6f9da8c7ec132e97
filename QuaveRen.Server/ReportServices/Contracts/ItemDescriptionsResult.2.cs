/*
 * Result that returns an array of item descriptions along with the base authentication flag and
 * error.
 */
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using ReportDescription = QuaveRen.Server.ReportServices.Contracts.Descriptions.ReportDescription;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Only four subclasses are listed here; other description types are accepted through the
    /// KnownType list on ItemDescription itself.
    /// </summary>
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    [KnownType(typeof(ReportDescription))]
    [KnownType(typeof(SemanticModelDescription))]
    [KnownType(typeof(StyleDescription))]
    [KnownType(typeof(ThemeDescription))]
    public sealed class ItemDescriptionsResult : Result
    {
        [DataMember(Name = "ItemDescriptions")]
        public ItemDescription[] ItemDescriptions { get; set; }
    }
}
