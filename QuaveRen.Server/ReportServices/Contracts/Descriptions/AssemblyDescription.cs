using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents an assembly description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class AssemblyDescription : ItemDescription
    {
    }
}
