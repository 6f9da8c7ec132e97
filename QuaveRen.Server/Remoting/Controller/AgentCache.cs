/*
 * Serializable data contract that carries one Guid identifier across the controller's remoting
 * boundary.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class AgentCache
    {
        [DataMember]
        public Guid Id { get; set; }
    }
}
