using System.Runtime.Serialization;

namespace QuaveRen.Server.Documents
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public enum ReportType : byte
    {
        /// <summary>
        /// Unknown is 0, so an unset value reads as Unknown.
        /// </summary>
        [EnumMember] Unknown,
        [EnumMember] SemanticReport,
        [EnumMember] SectionReport,
        [EnumMember] PageReport,
        [EnumMember] CodeBasedSectionReport,
    }
}
