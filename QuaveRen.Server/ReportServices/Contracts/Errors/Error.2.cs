/*
 * Base error payload carried by Result, with a name, a description and a NonCritical flag;
 * KnownType lets ExceptionError and ValidationError be sent where Error is declared.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    [KnownType(typeof(ExceptionError))]
    [KnownType(typeof(ValidationError))]
    public class Error
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool NonCritical { get; set; }
    }
}
