using System;
using System.Collections.Generic;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Task result for report execution, adding report name, parameters, snapshot and distribution
    /// state.
    /// </summary>
    [Serializable]
    public class ReportTaskResult : TaskResult
    {
        public string ReportName { get; set; }

        public List<ReportParameter> Parameters { get; set; }

        public string SnapshotId { get; set; }

        /// <summary>
        /// Null means distribution status is not known.
        /// </summary>
        public bool? Distributed { get; set; }

        /// <summary>
        /// The size of persistent stream to provide to clients.
        /// </summary>
        public long StreamLength { get; set; }
    }
}
