using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// Represents an error caused by an exception.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ExceptionError : Error
    {
        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        /// <value>The exception.</value>
        [DataMember]
        public ExceptionDetail Exception { get; set; }

        /// <summary>
        /// Gets or sets error code. The string will be either a specific error code for the exception (preferred)
        /// or a generic unexpectedExceptionErrorCode.
        /// The property is used by URF for translation purposes.
        /// </summary>
        /// <remarks>If the value is empty, the string property <see cref="Name"/> is used instead.</remarks>
        [DataMember]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets parameters that are inserted into the
        /// translation template that results from the <see cref="ErrorCode"/>
        /// property, by URF.
        /// </summary>
        [DataMember]
        public object[] Parameters { get; set; }
    }
}
