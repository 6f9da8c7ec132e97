using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a style description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class StyleDescription : ItemDescription
    {
    }
}
