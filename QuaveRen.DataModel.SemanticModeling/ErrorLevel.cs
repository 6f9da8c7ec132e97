namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Specifies the severity level of an error.
    /// </summary>
    public enum ErrorLevel
    {
        /// <summary>
        /// An error.
        /// </summary>
        Error = 0,

        /// <summary>
        /// A warning.
        /// </summary>
        Warning = 1
    }
}
