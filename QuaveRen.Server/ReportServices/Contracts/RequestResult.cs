using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Represents at asychronous WCF Service request.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class RequestResult : Result
    {
        /// <summary>
        /// Holds the id, state and outcome of the asynchronous request.
        /// </summary>
        [DataMember]
        public RequestInfo Info
        {
            get;
            set;
        }
    }
}
