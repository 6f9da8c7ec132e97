using System.Runtime.Serialization;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Priority of an entry of job. Priority specifies an execution sequence, but SHOULD NOT interfere scheduling.
    /// </summary>
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public enum JournalEntryPriority
    {
        /// <summary>Indicates low priority.</summary>
        [EnumMember] Low,

        /// <summary>Indicates normal priority.</summary>
        [EnumMember] Normal,

        /// <summary>Indicates high priority.</summary>
        [EnumMember] High,

        /// <summary>Indicates immediate priority.</summary>
        [EnumMember] Immediate,
        [EnumMember] None = -1,
        Quick = High
    }
}
