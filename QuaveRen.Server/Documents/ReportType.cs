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

        // The names by the rendering engine: Stryker renders page and semantic reports, the
        // section engine section and code-based reports.
        Store = PageReport,
        Transient = SemanticReport,
        Persistent = SectionReport,
        Volatile = CodeBasedSectionReport,
        Semantic = SemanticReport,
        Subreport = SemanticReport,
        Stryker = PageReport,
        Rdl = PageReport,
        Page = PageReport,
        Pagination = PageReport,
        Classic = SectionReport,
        FreeForm = SectionReport,
        Standard = SectionReport,
        Legacy = SectionReport,
        Ddr = SectionReport,
        CodeBased = CodeBasedSectionReport,
        CodeBase = CodeBasedSectionReport,
        Rdlx = PageReport,
        Code = CodeBasedSectionReport
    }
}
