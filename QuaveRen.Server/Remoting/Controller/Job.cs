/*
 * Data contract wrapping an array of Task items so they serialize together as one member.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Job
    {
        [DataMember]
        public Task[] Tasks { get; set; }
    }
}
