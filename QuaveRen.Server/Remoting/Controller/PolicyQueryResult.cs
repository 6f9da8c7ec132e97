/*
 * Polymorphic results of policy queries: an empty base whose known types cover instance,
 * collection, count and history results. Only the collection result is declared here;
 * GetReportSchedules casts to it and reads Collection.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    [KnownType(typeof (PolicyInstanceQueryResult))]
    [KnownType(typeof (PolicyCollectionQueryResult))]
    [KnownType(typeof (PolicyCountQueryResult))]
    [KnownType(typeof (PolicyHistoryQueryResult))]
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyQueryResult
    {
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class PolicyCollectionQueryResult : PolicyQueryResult
    {
        [DataMember(IsRequired = true)]
        public Policy[] Collection { get; set; }
    }
}
