/*
 * Error contract that carries validation warnings and errors as string lists. NoticeType gives
 * those lists a collection data contract in the service namespace.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ValidationError : Error
    {
        /// <summary>
        /// New instances start with empty lists. DataContractSerializer does not run this
        /// constructor, so either list can be null after deserialization if it was omitted.
        /// </summary>
        public ValidationError()
        {
            Warnings = new NoticeType();
            Errors = new NoticeType();
        }
        /// <summary>
        /// The validation report.
        /// </summary>
        [DataMember]
        public NoticeType Warnings { get; set; }
        /// <summary>
        /// The validation report.
        /// </summary>
        [DataMember]
        public NoticeType Errors { get; set; }
    }

    [CollectionDataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class NoticeType : List<string>
    {
        public NoticeType() {}
    }
}
