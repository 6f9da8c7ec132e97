/*
 * State of one request: its id, a primary URL and a RequestState, plus an exception detail, an
 * error code and error data strings.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public sealed class RequestInfo
    {
        [DataMember]
        public string RequestId { get; set; }
        [DataMember]
        public string PrimaryUrl { get; set; }
        [DataMember]
        public RequestState State { get; set; }
        [DataMember]
        public ExceptionDetail Exception { get; set; }
        /// <summary>
        /// ErrorCode and ErrorData are plain strings; this contract does not fix their meaning.
        /// </summary>
        [DataMember]
        public string ErrorCode { get; set; }
        [DataMember]
        public string[] ErrorData { get; set; }
    }
}
