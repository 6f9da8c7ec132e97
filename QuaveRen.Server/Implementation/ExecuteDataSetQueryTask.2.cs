using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a task of execution DataSet query.
    /// </summary>
    [Serializable]
    public class ExecuteDataSetQueryTask : DataSetQueryTask
    {
        /// <summary>
        /// Gets or sets a limit for the number of items to be returned by query.
        /// </summary>
        public int Limit { get; set; }
    }
}
