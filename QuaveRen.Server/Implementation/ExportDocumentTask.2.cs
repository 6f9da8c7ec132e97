using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Specifies an export document task.
    /// </summary>
    [Serializable]
    public class ExportDocumentTask : ITaskDefinition
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportDocumentTask" /> class.
        /// </summary>
        public ExportDocumentTask()
        {
            // AllowedAgents is created here because its setter is private, so callers can only add
            // to it and it is never null.
            AllowedAgents = new Collection<Guid>();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets a name of the report to render.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the report identifier.
        /// </summary>
        public string ReportId { get; set; }

        /// <summary>
        /// Gets or sets the engine used for deserializing the report via ReportId.
        /// </summary>
        public ReportEngineType ReportType { get; set; }

        /// <summary>
        /// Gets or sets the document identifier.
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Gets or sets the interactivity state.
        /// </summary>
        public string[] InteractiveActions { get; set; }

        /// <summary>
        /// Gets or sets the report document extension.
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets the report URL template used for interactivity.
        /// </summary>
        public string UrlTemplate { get; set; }

        /// <summary>
        /// Gets or sets format specific export settings.
        /// </summary>
        public IDictionary<string, string> ExtensionSettings { get; set; }

        /// <inheritdoc />
        public ICollection<Guid> AllowedAgents { get; private set; }

        #endregion
    }
}
