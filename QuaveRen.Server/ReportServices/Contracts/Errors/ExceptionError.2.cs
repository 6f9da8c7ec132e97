/*
 * Error that carries full exception detail, so a client gets the message, type, stack trace and
 * inner chain.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ExceptionError : Error
    {
        [DataMember]
        public ExceptionDetail Exception { get; set; }
    }
}
