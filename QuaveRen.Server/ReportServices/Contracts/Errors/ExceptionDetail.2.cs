/*
 * Serializable copy of an exception chain, built from either a ServiceModel ExceptionDetail or a
 * live Exception. Both constructors copy help link, message, stack trace and type name, then
 * recurse into the inner exception. The chain is mirrored as nested ExceptionDetail objects and
 * ends where the source's inner exception is null.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using QuaveRen.Server.Utility;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public sealed class ExceptionDetail
    {
        /// <summary>
        /// Fully qualified because this class has the same name as the ServiceModel type; that
        /// type's Type string is copied as is.
        /// </summary>
        public ExceptionDetail(System.ServiceModel.ExceptionDetail exceptionDetail)
        {
            if (exceptionDetail == null)
            {
                throw new ArgumentNullException("exceptionDetail");
            }

            HelpLink = exceptionDetail.HelpLink;
            if (exceptionDetail.InnerException != null)
            {
                InnerException = new ExceptionDetail(exceptionDetail.InnerException);
            }
            Message = exceptionDetail.Message;
            StackTrace = exceptionDetail.StackTrace;
            Type = exceptionDetail.Type;
        }

        /// <summary>
        /// Type comes from the runtime type's FullName, so a derived exception reports its own
        /// name, not that of the declared base.
        /// </summary>
        public ExceptionDetail(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            HelpLink = exception.HelpLink;
            if (exception.InnerException != null)
            {
                InnerException = new ExceptionDetail(exception.InnerException);
            }
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            Type = exception.GetType().FullName;
        }

        [DataMember]
        public string HelpLink { get; set; }

        /// <summary>
        /// Null when the source had no inner exception; otherwise one nested level per inner
        /// exception in the source chain.
        /// </summary>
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
