#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Runner
{
    /// <summary>
    /// Specifies absolute expiration for a cached item.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/runner")]
    public class AbsoluteExpiration : Expiration
    {
        /// <summary>
        /// Gets or sets the expiration time.
        /// </summary>
        [DataMember]
        public DateTime Value { get; set; }
    }
}
