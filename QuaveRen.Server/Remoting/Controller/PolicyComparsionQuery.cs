/*
 * Wraps a whole Policy in a query, serialized as a PolicyQuery subtype.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyComparsionQuery : PolicyQuery
    {
        [DataMember(IsRequired = true)]
        public Policy Policy { get; set; }
    }
}
