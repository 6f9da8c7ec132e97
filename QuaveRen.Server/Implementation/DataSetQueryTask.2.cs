using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Extensibility.Tasks;
using Newtonsoft.Json;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Defines a specification of a base task that must perform dataset query.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Not needed")]
    public abstract class DataSetQueryTask : ITaskDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetQueryTask"/> class.
        /// </summary>
        protected DataSetQueryTask()
        {
            // AllowedAgents has a private setter, so it is created here and is never null after
            // construction. Callers add or remove IDs rather than replace the collection. Derived
            // tasks get this through their constructors. When Json.NET reads a task, by default it
            // fills this existing empty collection because it cannot reach the setter.
            AllowedAgents = new Collection<Guid>();
        }

        /// <summary>
        /// Gets or sets query.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets parameters.
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// Gets or sets user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets a template used for dynamic URIs.
        /// </summary>
        public string UrlTemplate { get; set; }

        /// <summary>
        /// Gets or sets user context.
        /// </summary>
        public string UserContext { get; set; }

        /// <summary>
        /// Gets the list of IDs of agents allowed to work this task.
        /// </summary>
        public ICollection<Guid> AllowedAgents { get; private set; }
    }
}
