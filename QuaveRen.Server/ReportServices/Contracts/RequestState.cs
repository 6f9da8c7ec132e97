using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Enumerates request states.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/reportserver")]
    public enum RequestState
    {
        /// <summary>
        /// Indicates that the request is yet to start executing.
        /// </summary>
        [EnumMember] Pending = 0,
        /// <summary>
        /// Indicates that the request is being executed.
        /// </summary>
        [EnumMember] Running = 1,
        /// <summary>
        /// Indicates that the request has failed to execute (e.g, it might require user's additional assistance).
        /// </summary>
        [EnumMember] Unavailable = 2,
        /// <summary>
        /// Indicates that the request execution has succeeded.
        /// </summary>
        [EnumMember] Accomplished = 3,
        /// <summary>
        /// Indicates that the request has been canceled.
        /// </summary>
        [EnumMember] Cancelled = 4,
        /// <summary>
        /// Indicates that the execution of the request has been rejected.
        /// </summary>
        [EnumMember] Rejected = 5
    }
}
