/*
 * Base result for service calls: an authentication flag and an optional Error. Each result type
 * shown here derives from it, so those responses carry both fields.
 */
using QuaveRen.Server.Contracts;
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class Result
    {
        [DataMember]
        public bool IsAuthenticated { get; set; }

        [DataMember]
        public Error Error { get; set; }
    }
}
