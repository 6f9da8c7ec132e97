using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation.DataModel
{
    /// <summary>
    /// Defines GenerateModelTask
    /// </summary>
    [Serializable]
    public class GenerateModelTask : ITaskDefinition
    {
        /// <summary>
        /// Backing field for Units. Only the constructor sets it, because the setter is private.
        /// </summary>
        UnitCollection _units;

        /// <summary>
        /// Initializes the task
        /// </summary>
        public GenerateModelTask()
        {
            // Both collections are created here and have private setters, so they are not null
            // after construction.
            AllowedAgents = new Collection<Guid>();
            Units = new UnitCollection();
        }

        /// <summary>
        /// The name of the new model to be generated
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Database Provider
        /// </summary>
        public String Provider { get; set; }

        /// <summary>
        /// Connection String
        /// </summary>
        public String ConnectionString { get; set; }

        /// <summary>
        /// Command Timeout
        /// </summary>
        public Int32? CommandTimeout { get; set; }

        /// <summary>
        /// Collection of units to be generated.
        /// </summary>
        public UnitCollection Units
        {
            get { return _units; }
            private set { _units = value; }
        }

        /// <summary>
        /// The author of the new semantic model.
        /// </summary>
        public String Author { get; set; }

        /// <summary>
        /// An optional comment that would be stored with the model.
        /// </summary>
        public String Comment { get; set; }

        /// <summary>
        /// Relations are looked up by default unless FindRelations is set to false.
        /// </summary>
        bool _findRelations = true;

        /// <summary>
        /// If True, try to find relations using PK/FK. 
        /// </summary>
        public bool FindRelations
        {
            get { return _findRelations; }
            // Set to true to look up PK/FK relations; the default is true.
            set { _findRelations = value; }
        }

        /// <summary>
        /// Collection of IDs of the agents that are allowed to perform this task
        /// </summary>
        /// <remarks>
        /// This property is no supported by all the UIs and is intended for backend usage only. 
        /// If the value is null or an empty collection, the task can be executed by any agent.
        /// </remarks>
        public ICollection<Guid> AllowedAgents { get; private set; }
    }
}
