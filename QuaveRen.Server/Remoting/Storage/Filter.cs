#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Describes a query filter.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    [KnownType(typeof(StringPropertyFilter))]
    public class Filter
	{
	}
}
