using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Serializable base for report tasks, holding the report id, type, parameters, user, tenant
    /// and allowed agents.
    /// </summary>
    [Serializable]
    public abstract class ReportTask : ITaskDefinition
    {
        private ReportParameterCollection _parameters;

        protected ReportTask()
        {
            // Both collections are created here and have private setters, so they are never null
            // and are filled in place.
            Parameters = new ReportParameterCollection();
            AllowedAgents = new Collection<Guid>();
        }

        /// <summary>
        /// Report id
        /// </summary>
        public string ReportId { get; set; }
        /// <summary>
        /// Report engine type.
        /// </summary>
        public ReportEngineType ReportType { get; set; }
        /// <summary>
        /// Service endpoint URL template.
        /// </summary>
        public string UrlTemplate { get; set; }
        /// <summary>
        /// Report parameters collection.
        /// </summary>
        public ReportParameterCollection Parameters
        {
            get => _parameters;
            // The private setter means the formatter can only add to Parameters, never replace the
            // collection.
            private set => _parameters = value;
        }
        /// <summary>
        /// Gets or sets user context.
        /// </summary>
        public string UserContext { get; set; }
        /// <summary>
        /// Gets or sets tenant id.
        /// </summary>
        public string TenantCode { get; set; }
        
        /// <summary>
        /// Gets the agents allowed to execute this task.
        /// </summary>
        public ICollection<Guid> AllowedAgents { get; private set; }
    }
}
