#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Runner
{
    /// <summary>
    /// Specifies sliding expiration for a cached item.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/runner")]
    public class SlidingExpiration : Expiration
    {
        /// <summary>
        /// Gets or sets the expiration time.
        /// </summary>
        [DataMember]
        public TimeSpan Value { get; set; }
    }
}
