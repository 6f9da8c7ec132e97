using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Task result that holds the outcome of an operation and its error message.
    /// </summary>
     [System.Serializable()]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited as the class is marked [Serializable].")]
    public class TaskResultBool : TaskResult
    {
        /// <summary>
        /// Task operation is successful.
        /// </summary>
        /// <value>
        /// true if [operation result]; otherwise, false.
        /// </value>
        public bool OperationResult { get; set; }
        
        /// <summary>
        /// Task error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage { get; set; }
    }
}
