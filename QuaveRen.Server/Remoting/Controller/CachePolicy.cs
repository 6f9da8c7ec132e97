#region Using directives

using System;
using System.Runtime.Serialization;

using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Caching;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Cache item policy.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class CachePolicy
    {
        #region Public properties

        /// <summary>
        /// Priority.
        /// </summary>
        [DataMember]
        public CacheItemPriority Priority { get; set; }

        /// <summary>
        /// Append this to the absolute expiration set by the report.
        /// This value has no effect if the report is stored on server permanently.
        /// </summary>
        [DataMember]
        public TimeSpan? AbsoluteExpirationAppendage { get; set; }

        /// <summary>
        /// Sliding expiration.
        /// </summary>
        [DataMember]
        public TimeSpan? SlidingExpiration { get; set; }

        #endregion Public properties
    }
}
