#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Represents the termination condition for the recurrence of an instance of a recurring date/time based event.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    [KnownType(typeof(TerminationByCount))]
    [KnownType(typeof(TerminationByEndDate))]
    public abstract class Termination
	{
	}
}
