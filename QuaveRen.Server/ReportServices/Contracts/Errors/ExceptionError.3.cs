using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// An error carrying exception detail plus a message resource code and its format arguments.
    /// Parameters is object[], so each argument's runtime type must be known to the serializer.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ExceptionError : Error
    {
        public ExceptionError() {}
        /// <summary>
        /// The exception details.
        /// </summary>
        [DataMember]
        public ExceptionDetail Exception { get; set; }
        /// <summary>
        /// The extended error message resource code.
        /// </summary>
        [DataMember]
        public string ErrorCode { get; set; }
        /// <summary>
        /// The extended error message resource parameters.
        /// </summary>
        [DataMember]
        public object[] Parameters { get; set; }
    }
}
