namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Priority of an entry of job. Priority specifies an execution sequence, but SHOULD NOT interfere scheduling.
    /// </summary>
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    public enum JobEntryPriority
    {
        /// <summary>Indicates low priority.</summary>
        Low,

        /// <summary>Indicates normal priority.</summary>
        Normal,

        /// <summary>Indicates high priority.</summary>
        High,

        /// <summary>Indicates immediate priority.</summary>
        Immediate,
        None = -1,
        Quick = High
    }
}
