/*
 * Lookup result: a record count and one value list per field.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class LookupData
    {
        [DataMember]
        public int RecordCount { get; set; }

        [DataMember]
        public LookupField[] Fields { get; set; }
    }
}
