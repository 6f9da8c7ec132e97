#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Describes a report distribution.
	/// </summary>
	[DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
	[KnownType(typeof(DistributionChain))]
	[KnownType(typeof(EMailDistribution))]
	[KnownType(typeof(FileShareDistribution))]
	public class Distribution
	{
	}
}
