using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Serializable task that describes laying out a document.
    /// </summary>
    [Serializable]
    public class LayoutDocumentTask : ITaskDefinition
    {
        public LayoutDocumentTask()
        {
            // Initialized here so AllowedAgents is never null after construction.
            AllowedAgents = new Collection<Guid>();
        }

        /// <summary>
        /// Handled document name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Document id.
        /// </summary>
        public string DocumentId { get; set; }
        /// <summary>
        /// Toggle history applied to the document.
        /// </summary>
        public uint[] ToggleHistory { get; set; }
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
