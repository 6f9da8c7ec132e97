using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Returns an string array of MonSvrDatasetValue.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class DataArrayResult : Result
    {
        /// <summary>
        /// The data that was requested.
        /// </summary>
        [DataMember]
        public string[] Data { get; set; }
    }
}
