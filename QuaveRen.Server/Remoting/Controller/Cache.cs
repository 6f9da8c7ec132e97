/*
 * Data contract with two string members, MetaData and NonExistentKey, both serialized under the
 * shared service namespace.
 */
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class Cache
    {
        [DataMember]
        public string MetaData { get; set; }

        [DataMember]
        public string NonExistentKey { get; set; }
    }
}
