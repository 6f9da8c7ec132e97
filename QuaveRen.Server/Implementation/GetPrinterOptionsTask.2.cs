using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Marked serializable so the task can be passed as a whole object between processes.
    /// </summary>
    [Serializable]
    public class GetPrinterOptionsTask : ITaskDefinition
    {
        public GetPrinterOptionsTask()
        {
            // Starts with an empty collection, so AllowedAgents is never null for callers that add
            // to it.
            AllowedAgents = new Collection<Guid>();
        }

        /// <summary>
        /// Name of the printer to query.
        /// </summary>
        public string PrinterName { get; set; }
        /// <summary>
        /// Service endpoint URL template.
        /// </summary>
        public string UrlTemplate { get; set; }
        /// <summary>
        /// Gets the agents allowed to execute this task.
        /// </summary>
        public ICollection<Guid> AllowedAgents { get; private set; }
    }
}
