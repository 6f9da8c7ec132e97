/*
 * Data-contract base for distribution methods. Its KnownType entries let the serializer accept
 * email and file share subclasses in its place.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.SchedulingFake
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Scheduling")]
    [KnownType(typeof(EMailDistribution))]
    [KnownType(typeof(FileShareDistribution))]
    [Obsolete]
    public class DistributionMethod
    {
    }
}
