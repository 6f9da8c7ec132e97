namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Specifies the state of a connection
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// The connection to the data source is closed
        /// </summary>
        Closed,

        /// <summary>
        /// The connection to the data source is open
        /// </summary>
        Open,

        /// <summary>
        /// The connection to the data source was open and broke during the execution of a command
        /// </summary>
        Broken,
    }
}
