/*
 * One parameter sent with a request: its name, its domain and its values as strings.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ReportParameter
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ReportParameterDomain Domain { get; set; }

        [DataMember]
        public string[] Values { get; set; }
    }
}
