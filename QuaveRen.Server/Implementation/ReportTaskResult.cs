/*
 * Serializable TaskResult that adds a report name, parameter list, snapshot id, distribution flag
 * and stream length to the inherited URL and page count.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using System;
using System.Collections.Generic;
using System.Security.Policy;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class ReportTaskResult : TaskResult
    {
        /// <summary>
        /// Report name.
        /// </summary>
        public string ReportName { get; set; }

        public List<ReportParameter> Parameters { get; set; }

        public string SnapshotId { get; set; }
        /// <summary>
        /// Nullable, so null is a third state apart from true and false.
        /// </summary>
        public bool? Distributed { get; set; }
        public long StreamLength { get; set; }
    }
}
