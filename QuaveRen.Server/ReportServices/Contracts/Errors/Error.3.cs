using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// Base error returned in Result.Error. The subtypes are listed as known types so either one
    /// can travel in a member declared as Error.
    /// </summary>
    [KnownType(typeof(ValidationError))]
    [KnownType(typeof(ExceptionError))]
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Error
    {
        public Error() {}
        /// <summary>
        /// The error type name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// The error description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// If true then the error did not cause process termination.
        /// </summary>
        [DataMember]
        public bool NonCritical { get; set; }
    }
}
