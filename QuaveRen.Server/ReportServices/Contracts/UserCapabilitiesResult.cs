using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Returns <see cref="QuaveRen.Server.ReportServices.Contracts.UserCapabilities"/> result.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public sealed class UserCapabilitiesResult : Result
    {
        /// <summary>
        /// Gets a <see cref="QuaveRen.Server.ReportServices.Contracts.UserCapabilities"/> object.
        /// </summary>
        [DataMember]
        public UserCapabilities Capabilities { get; set; }
    }
}
