namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Specifies how a command string will be interpreted.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// The name of a stored procedure
        /// </summary>
        StoredProcedure,

        /// <summary>
        /// The name of a table
        /// </summary>
        TableDirect,

        /// <summary>
        /// A SQL text command
        /// </summary>
        Text
    }
}
