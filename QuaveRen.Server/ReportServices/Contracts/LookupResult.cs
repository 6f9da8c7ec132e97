using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Errors;


namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Represents the result of resolving lookup dataset.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public sealed class LookupResult : Result
    {
        /// <summary>
        /// Data object containing lookup dataset values.
        /// </summary>
        [DataMember]
        public LookupData Data { get; set; }
    }
}
