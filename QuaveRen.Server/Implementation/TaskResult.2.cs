/*
 * Serializable task result with a primary URL and preview page count; ReportTaskResult extends it
 * with report fields.
 */
using System;

using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class TaskResult : ITaskResult
    {
        public string PrimaryUrl { get; set; }

        public int PreviewPages { get; set; }
    }
}
