using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Query
    {
        /// <summary>
        /// Both properties already default to null. Deserialization does not run this constructor.
        /// </summary>
        public Query()
        {
            FilterBy = null;
            OrderBy = null;
        }
        /// <summary>
        /// Returns items owned by a server item.
        /// </summary>
        [DataMember]
        public string FilterBy { get; set; }
        /// <summary>
        /// Determines sorting order of items.
        /// </summary>
        [DataMember]
        public string OrderBy { get; set; }
    }
}
