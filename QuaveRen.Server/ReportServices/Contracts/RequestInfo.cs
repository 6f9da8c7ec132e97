using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Errors;


namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Represents information about an asynchronous request.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public sealed class RequestInfo
    {
        /// <summary>
        /// Gets or sets the request id.
        /// </summary>
        [DataMember]
        public string RequestId { get; set; }

        /// <summary>
        /// Primary URL is the main URL (e.g. file or http) the request is returning.
        /// </summary>
        [DataMember]
        public string PrimaryUrl { get; set; }

        /// <summary>
        /// Gets or sets request queue item state.
        /// </summary>
        /// <value>The request queue item state.</value>
        [DataMember]
        public RequestState State { get; set; }

        /// <summary>
        /// Non null if the request completed with fatal exception.
        /// </summary>
        [DataMember]
        public ExceptionDetail Exception { get; set; }

        /// <summary>
        /// Gets or sets error code. 
        /// </summary>
        /// <remarks>
        /// If the request results in a completed state with an error then the value contains a key to 
        /// the error resource that can be used to load the localized resource text for the WCF Error.Description property and the 
        /// web tier to display to the end user. If there was no error, this value will be null.
        /// </remarks>

        [DataMember]
        public string ErrorCode
        {
            // The data contract serializer fills this member through its setter when a response is
            // read, so the setter has to stay even if it is narrowed to private.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets error data.
        /// </summary>
        /// <remarks>If the request results in a completed state with an error then the value contains an array of substitution value strings that
        /// are to be used to format the resource text that is obtained using the ErrorCode. If there are no embedded values, this value will be 
        /// null.</remarks>
        [DataMember]
        public string[] ErrorData
        {
            // Read together with ErrorCode: these strings are the substitution values for the
            // resource text that ErrorCode selects, so both must describe the same error.
            get;
            set;
        }
    }
}
