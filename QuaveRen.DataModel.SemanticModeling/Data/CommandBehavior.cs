using System;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Describes the results of a query and its effect on the database
    /// </summary>
    [Flags]
    public enum CommandBehavior
    {
        /// <summary>
        /// Default
        /// </summary>
        Default = 0,

        /// <summary>
        /// Schema Only
        /// </summary>
        SchemaOnly = 1,

        /// <summary>
        /// Key information is returned
        /// </summary>
        KeyInfo = 2,

        /// <summary>
        /// Single Result
        /// </summary>
        SingleResult = 4,

        /// <summary>
        /// Single Row
        /// </summary>
        SingleRow = 8,

        /// <summary>
        /// Close Connection
        /// </summary>
        CloseConnection = 16,

        /// <summary>
        /// Sequential Access
        /// </summary>
        SequentialAccess = 32
    }
}
