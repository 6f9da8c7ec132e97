using System;
using Newtonsoft.Json;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Defines a specification of a task that must perform dataset query.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited")]
    public class ExecuteDataSetQueryTask : DataSetQueryTask
    {
        /// <summary>
        /// Gets or sets maximum number of rows to be returned by query.
        /// </summary>
        /// <value>Maximum number of rows to be returned by query.</value>
        public int Limit { get; set; }

        /// <summary>
        /// Constructs task.
        /// </summary>
        public ExecuteDataSetQueryTask()
        {
        }
    }
}
