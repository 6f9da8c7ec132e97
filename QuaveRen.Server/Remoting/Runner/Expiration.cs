#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Runner
{
    /// <summary>
    /// Base type for cache item expirations.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/runner")]
    [KnownType(typeof(AbsoluteExpiration))]
    [KnownType(typeof(SlidingExpiration))]
    public class Expiration
    {
    }
}
