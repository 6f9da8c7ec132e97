using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a task of generating the schema of DataSource.
    /// </summary>
    [Serializable]
    public class GetDataSourceSchemaTask : ITaskDefinition
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GetDataSourceSchemaTask" /> class.
        /// </summary>
        public GetDataSourceSchemaTask()
        {
            // The private setter means AllowedAgents can only be filled, never replaced, and it is
            // never null.
            AllowedAgents = new Collection<Guid>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the DataSource identifier.
        /// </summary>
        public string DataSourceId { get; set; }

        /// <summary>
        /// Gets or sets the username used to connect to the DataSource.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password used in combination with <see cref="UserName" />.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the UrlTemplate
        /// </summary>
        public string UrlTemplate { get; set; }

        /// <summary>
        /// Gets or sets the UserContext
        /// </summary>
        public string UserContext { get; set; }

        /// <inheritdoc />
        public ICollection<Guid> AllowedAgents { get; private set; }
        #endregion
    }
}
