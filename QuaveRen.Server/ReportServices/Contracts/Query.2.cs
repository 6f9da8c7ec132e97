/*
 * Filter and ordering expressions as plain strings; this contract neither parses nor checks them.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class Query
    {
        [DataMember]
        public string FilterBy { get; set; }

        [DataMember]
        public string OrderBy { get; set; }
    }
}
