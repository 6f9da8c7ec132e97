/*
 * Data contract carrying one string identifier, serialized for exchange through the controller's
 * remoting layer.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class AgentRegistration
    {
        [DataMember]
        public string Id { get; set; }
    }
}
