namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Formatter for the <see cref="StoredProcedureParametersTask"/> class.
    /// </summary>
    internal class GetStoredProcedureParametersTaskFormatter : DataSetQueryTaskFormatter<StoredProcedureParametersTask>
    {
        /// <summary>
        /// The name of the task type.
        /// </summary>
        /// <value>
        /// The name of the task type.
        /// </value>
        public override string TaskTypeName
        {
            // This name differs from the class StoredProcedureParametersTask it formats, so
            // neither can be derived from the other.
            get { return "GetStoredProcedureParametersTask"; }
        }
    }
}
