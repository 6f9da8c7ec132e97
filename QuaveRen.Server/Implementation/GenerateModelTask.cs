using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Specifies a Generate Model task.
    /// </summary>
    [Serializable]
    public class GenerateModelTask : ITaskDefinition
    {
        #region Fields

        /// <summary>
        /// The backing field is set once in the constructor; the private setter keeps Units from
        /// being replaced from outside.
        /// </summary>
        private UnitCollection _units;

        /// <summary>
        /// Relation detection is on by default, which matches the formatter's fallback of true when
        /// the value is missing.
        /// </summary>
        private bool _findRelations = true;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateModelTask" /> class.
        /// </summary>
        public GenerateModelTask()
        {
            AllowedAgents = new Collection<Guid>();
            // Units is never null, so the formatter can fill it directly without a null check.
            Units = new UnitCollection();
        }

        #region Properties

        /// <summary>
        /// Gets or sets a name of the model being generated.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a name of the relational database provider.
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// Gets or sets a connection string to database.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the wait time (in seconds) before terminating the generation model operation and generating an error when the command is running.
        /// </summary>
        public int? CommandTimeout { get; set; }

        /// <summary>
        /// Gets the collection of model units.
        /// </summary>
        public UnitCollection Units
        {
            get { return _units; }
            private set { _units = value; }
        }

        /// <summary>
        /// Gets or sets the name of the model author.
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// Gets or sets the comment for the model.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether relations should be detected when generating a model.
        /// </summary>
        public bool FindRelations
        {
            get { return _findRelations; }
            set { _findRelations = value; }
        }
        /// <inheritdoc />
        public ICollection<Guid> AllowedAgents { get; private set; }

        #endregion
    }
}
