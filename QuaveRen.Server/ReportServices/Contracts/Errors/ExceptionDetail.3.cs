/*
 * Serializable copy of exception information that can be built from either a WCF ExceptionDetail
 * or a live Exception. Both constructors copy the message, stack trace, help link and type name.
 * They rebuild the inner-exception chain recursively, so the result has one nested level for each
 * inner exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class ExceptionDetail
    {
        public ExceptionDetail(System.ServiceModel.ExceptionDetail exceptionDetail)
        {
            if (exceptionDetail == null)
                throw new ArgumentNullException("exceptionDetail");

            HelpLink = exceptionDetail.HelpLink;
            // Recursion stops at the first null InnerException, so the depth matches the source
            // chain.
            if (exceptionDetail.InnerException != null)
            {
                InnerException = new ExceptionDetail(exceptionDetail.InnerException);
            }
            Message = exceptionDetail.Message;
            StackTrace = exceptionDetail.StackTrace;
            Type = exceptionDetail.Type;
        }
        public ExceptionDetail(Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException("exception");

            HelpLink = exception.HelpLink;
            if (exception.InnerException != null)
            {
                InnerException = new ExceptionDetail(exception.InnerException);
            }
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            // A live exception has no type string, so the runtime type's full name is used, such
            // as "System.ArgumentNullException".
            Type = exception.GetType().FullName;
        }
        [DataMember]
        public string HelpLink { get; set; }
        [DataMember]
        public ExceptionDetail InnerException { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string StackTrace { get; set; }
        [DataMember]
        public string Type { get; set; }
    }
}
