/*
 * Error with separate lists for warning and error messages.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ValidationError : Error
    {
        /// <summary>
        /// Both lists start empty rather than null when built in code; the data-contract serializer
        /// does not run this constructor, so deserialized instances hold only what the data gives.
        /// </summary>
        public ValidationError()
        {
            Warnings = new NoticeType();
            Errors = new NoticeType();
        }

        [DataMember]
        public NoticeType Warnings { get; set; }

        [DataMember]
        public NoticeType Errors { get; set; }
    }
}
