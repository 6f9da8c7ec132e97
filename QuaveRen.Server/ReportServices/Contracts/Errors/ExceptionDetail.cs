using System;

using QuaveRen.Server.ReportServices.Contracts.Errors;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// Represents an exception.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public sealed class ExceptionDetail
    {
        /// <summary>
        /// Creates the exception detail.
        /// </summary>
        /// <param name="exceptionDetail">The exception detail.</param>
        public ExceptionDetail(System.ServiceModel.ExceptionDetail exceptionDetail)
        {
            // Null is rejected up front. The recursive call below passes only non-null inner
            // exceptions, so this check never fires during recursion.
            if (exceptionDetail == null)
            {
                throw new ArgumentNullException("exceptionDetail");
            }
            HelpLink = exceptionDetail.HelpLink;
            if (exceptionDetail.InnerException != null)
            {
                // Recurses through the whole inner-exception chain, so the copy is as deep as that
                // chain. A null inner exception leaves InnerException null.
                InnerException = new ExceptionDetail(exceptionDetail.InnerException);
            }
            Message = exceptionDetail.Message;
            StackTrace = exceptionDetail.StackTrace;
            Type = exceptionDetail.Type;
        }

        /// <summary>
        /// Creates the exception detail.
        /// </summary>
        /// <param name="exception">The exception detail.</param>
        public ExceptionDetail(Exception exception)
        {
            // Null is rejected up front. As in the other constructor, recursion passes only
            // non-null inner exceptions.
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
            // StackTrace is null for an exception that was never thrown.
            StackTrace = exception.StackTrace;
            // Only the type's full name is carried, not the type itself, so a receiver can read it
            // without loading the exception's assembly.
            Type = exception.GetType().FullName;
        }

        /// <summary>
        /// Gets or sets the help link.
        /// </summary>
        /// <value>The help link.</value>
        [DataMember]
        public string HelpLink { get; set; }

        /// <summary>
        /// Gets or sets the inner exception.
        /// </summary>
        /// <value>The inner exception.</value>
        [DataMember]
        public ExceptionDetail InnerException { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the stack trace.
        /// </summary>
        /// <value>The stack trace.</value>
        [DataMember]
        public string StackTrace { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [DataMember]
        public string Type { get; set; }
    }
}
