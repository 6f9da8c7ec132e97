using QuaveRen.Server.Journal;
using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Adds no members. Binary serialization also requires ReportTask to be serializable.
    /// </summary>
    [Serializable]
    public class PopulateParametersTask : ReportTask
    {
        /// <summary>
        /// Whether the report is kept in the store (not a temporary one).
        /// </summary>
        public bool IsReportPersistent { get; set; }
    }
}
