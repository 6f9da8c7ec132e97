/*
 * Result that wraps a RequestInfo together with the base authentication flag and error.
 */
using System.Runtime.Serialization;
using QuaveRen.Server.Contracts;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class RequestResult:Result
    {
        [DataMember]
        public RequestInfo Info { get; set; }
    }
}
