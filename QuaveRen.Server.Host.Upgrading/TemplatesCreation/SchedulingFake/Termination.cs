/*
 * Abstract data-contract base for rule termination. Its KnownType entries let count-based and
 * end-date-based subclasses deserialize in its place.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.SchedulingFake
{
    [Obsolete]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Scheduling")]
    [KnownType(typeof (TerminationByCount))]
    [KnownType(typeof (TerminationByEndDate))]
    public abstract class Termination
    {
        
    }
}
