using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// Represents a list of notice messages.
    /// </summary>
    [CollectionDataContract(Namespace = ServerNamespaces.Contracts)]
    public class NoticeType : List<string>
    {
    }
}
