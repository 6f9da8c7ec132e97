/*
 * Returns an array of item descriptions along with the base Result fields; the known types listed
 * here let report, semantic model, style and theme descriptions travel as elements of that array.
 */
using System.Runtime.Serialization;

using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts
{
    using Descriptions;

    [DataContract(Namespace = ServerNamespaces.Contracts)]
    [KnownType(typeof(ReportDescription))]
    [KnownType(typeof(SemanticModelDescription))]
    [KnownType(typeof(StyleDescription))]
    [KnownType(typeof(ThemeDescription))]
    public sealed class ItemDescriptionsResult : Result
    {
        [DataMember]
        public ItemDescription[] ItemDescriptions { get; set; }
    }
}
