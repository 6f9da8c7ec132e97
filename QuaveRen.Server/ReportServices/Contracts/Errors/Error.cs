using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    /// <summary>
    /// Represents a WCF service error.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    [KnownType(typeof(ExceptionError))]
    [KnownType(typeof(ValidationError))]
    public class Error
    {
        /// <summary>
        /// Gets or sets the error name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the error description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the error is not critical.
        /// </summary>
        [DataMember]
        public bool NonCritical { get; set; }
    }
}
