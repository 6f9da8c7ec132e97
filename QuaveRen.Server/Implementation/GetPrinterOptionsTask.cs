using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a specification of a task that must get printer options
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Not needed")]
    public class GetPrinterOptionsTask : ITaskDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetPrinterOptionsTask"/> class.
        /// </summary>
        public GetPrinterOptionsTask()
        {
            // This is the only assignment of AllowedAgents, since its setter is private. It starts
            // empty and is never null afterwards, so callers add agent IDs to it. Deserializing
            // with Json.NET fills this instance rather than replacing it.
            this.AllowedAgents = new Collection<Guid>();
        }

        /// <summary>
        /// Gets or sets printer name.
        /// </summary>
        /// <value>Printer name.</value>
        public string PrinterName { get; set; }

        /// <summary>
        /// Gets or sets a template used for dynamic URIs.
        /// </summary>
        /// <value>The URL template.</value>
        public string UrlTemplate { get; set; }

        /// <summary>
        /// Gets the list of IDs of agents allowed to work this task.
        /// </summary>
        /// <value>The allowed agents.</value>
        public ICollection<Guid> AllowedAgents { get; private set; }
    }
}
