/*
 * Describes a report document: the ids of the data sets, data sources, subreports and images it
 * uses, single ids for its style sheet, theme and master report, and flags for its kind and
 * layout.
 */
using QuaveRen.Server.Extensibility;
using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A report definition; its content is the report file.
    /// </summary>
    public sealed class Report : Document
    {
        public string ModelId { get; set; }

        public int? ModelVersion { get; set; }

        public DocumentId[] DataSetIds { get; set; }

        public DocumentId[] DataSourceIds { get; set; }

        public DocumentId[] SubreportIds { get; set; }

        public DocumentId[] ImageIds { get; set; }

        public DocumentId StyleSheetId { get; set; }

        public DocumentId ThemeId { get; set; }

        public DocumentId MasterReportId { get; set; }

        public string AssemblyResourceId { get; set; }

        public string ClassName { get; set; }

        public ReportType Type { get; set; }

        public ReportOrientation Orientation { get; set; }

        /// <summary>
        /// Each flag is set on its own; this class does not tie IsMaster or IsSubreport to
        /// MasterReportId or Type.
        /// </summary>
        public bool IsMaster { get; set; }

        public bool IsCpl { get; set; }

        public bool IsParametrized { get; set; }

        public bool IsSubreport { get; set; }

        public bool HasEmbeddedDataSource { get; set; }
    }
}
