namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Creates and parses JSON definitions of work for <see cref="ValidateDataSetQueryTask"/>.
    /// </summary>
    internal class ValidateDataSetQueryTaskFormatter : DataSetQueryTaskFormatter<ValidateDataSetQueryTask>
    {
        /// <summary>
        /// The name of the task type.
        /// </summary>
        /// <value>
        /// The name of the task type.
        /// </value>
        public override string TaskTypeName
        {
            get { return "ValidateDataSetQuery"; }
        }
    }
}
