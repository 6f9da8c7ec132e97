/*
 * Lists four cache item priorities numbered 0 through 3 as data contract members, and Default is
 * an alias that shares Normal's value 0.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Caching
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public enum CacheItemPriority
    {
        [EnumMember] Normal,
        [EnumMember] Low,
        [EnumMember] High,
        [EnumMember] Permanent,
        Default = Normal
    }
}
