using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Returns an XML String that represents a DataSet or Report Document in the Data property.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class DataResult : Result
    {
        /// <summary>
        /// The data that was requested.
        /// </summary>
        [DataMember]
        public string Data { get; set; }
    }
}
