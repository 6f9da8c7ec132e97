/*
 * Serializable ITaskResult carrying a primary URL and a preview page count; ReportTaskResult
 * builds on it.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using System;
using System.Security.Policy;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class TaskResult : ITaskResult
    {
        public string PrimaryUrl { get; set; }

        public int PreviewPages { get; set; }
    }
}
