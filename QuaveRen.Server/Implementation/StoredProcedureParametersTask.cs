namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Defines a specification of a task that must get parameters for the store procedure.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited")]
    public class StoredProcedureParametersTask : DataSetQueryTask
    {
        /// <summary>
        /// Constructs task.
        /// </summary>
        public StoredProcedureParametersTask()
        {
        }
    }
}
