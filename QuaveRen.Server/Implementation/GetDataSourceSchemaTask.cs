using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a specification of a task that must get schema for the data source.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Not needed")]
    public class GetDataSourceSchemaTask : ITaskDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetDataSourceSchemaTask"/> class.
        /// </summary>
        public GetDataSourceSchemaTask()
        {
            // This class implements ITaskDefinition directly rather than deriving from
            // DataSetQueryTask, so it creates its own AllowedAgents. Because the setter is
            // private, this is the only place the collection is assigned. It is never null after
            // construction, and callers change its contents instead of replacing it. Json.NET
            // reading into this type fills this instance by default.
            AllowedAgents = new Collection<Guid>();
        }

        /// <summary>
        /// Gets or sets data source identifier.
        /// </summary>
        /// <value>Data source identifier.</value>
        public string DataSourceId { get; set; }

        /// <summary>
        /// Gets or sets user name.
        /// </summary>
        /// <value>User name.</value>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets password.
        /// </summary>
        /// <value>Password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets a template used for dynamic URIs.
        /// </summary>
        /// <value>Template for dynamic URIs.</value>
        public string UrlTemplate { get; set; }

        /// <summary>
        /// Gets or sets user context.
        /// </summary>
        /// <value>User context.</value>
        public string UserContext { get; set; }

        /// <summary>
        /// Gets the list of IDs of agents allowed to work this task.
        /// </summary>
        /// <value>IDs of agents allowed to work this task.</value>
        public ICollection<Guid> AllowedAgents { get; private set; }
    }
}
