using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a theme description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ThemeDescription : ItemDescription
    {
    }
}
