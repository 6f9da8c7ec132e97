/*
 * Declares two merge choices, Append (0) and Reuse (1). None and RequireNewEntry alias Append, and
 * AllowReuseEntry aliases Reuse.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Journal
{
    [DataContract(Namespace = Namespace.Ars)]
    public enum MergePolicy
    {
        [EnumMember] Append,
        [EnumMember] Reuse,
        RequireNewEntry = Append,
        AllowReuseEntry = Reuse,
        None = Append
    }
}
