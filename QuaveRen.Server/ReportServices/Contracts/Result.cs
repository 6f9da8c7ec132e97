using QuaveRen.Server.ReportServices.Contracts.Errors;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Represents an empty WCF service result.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class Result
    {
        /// <summary>
        /// Gets or sets a value indicating whether a context user exists and is authenticated.
        /// </summary>
        /// <value><see langword="true" /> if a context user exists and is authenticated; otherwise, <see langword="false" />.</value>
        [DataMember]
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Gets or sets an error.
        /// </summary>
        /// <value>The error.</value>
        [DataMember]
        public Error Error { get; set; }
    }
}
