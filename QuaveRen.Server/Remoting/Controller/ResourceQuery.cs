#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Represents resource query.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class ResourceQuery
    {
        /// <summary>
        /// Gets or sets resource type.
        /// </summary>
        [DataMember]
        public ResourceType Type { get; set; }
    }
}
