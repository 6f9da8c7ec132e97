namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Defines a specification of a task that must validate dataset query.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited")]
    public class ValidateDataSetQueryTask : DataSetQueryTask
    {
        /// <summary>
        /// Constructs task.
        /// </summary>
        public ValidateDataSetQueryTask()
        {
        }
    }
}
