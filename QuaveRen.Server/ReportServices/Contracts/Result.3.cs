using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Base for service responses. Error is declared as the base type, so it may hold
    /// ValidationError or ExceptionError.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Result
    {
        public Result() { }
        /// <summary>
        /// True if the current user is authorized to use the Report Server Web service.
        /// </summary>
        [DataMember]
        public bool IsAuthenticated { get; set; }
        /// <summary>
        /// Error object.
        /// </summary>
        [DataMember]
        public Error Error { get; set; }
    }
}
