using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// A Query object is used to drive query string attributes.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class Query
    {
        /// <summary>
        /// Gets or sets the filter by string following the query protocol grammar.
        /// </summary>
        [DataMember]
        public string FilterBy { get; set; }

        /// <summary>
        /// Gets or sets the order by string following the query protocol grammar.
        /// </summary>
        [DataMember]
        public string OrderBy { get; set; }
    }
}
