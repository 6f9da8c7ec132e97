namespace QuaveRen.DataModel.SemanticModeling.Data
{
    /// <summary>
    /// Specifies what the schema contains in terms of data source.
    /// </summary>
    public enum SchemaType
    {
        /// <summary>
        /// Full schema
        /// </summary>
        Full,
        /// <summary>
        /// Tables
        /// </summary>
        Tables,
        /// <summary>
        /// Tables and columns
        /// </summary>
        TablesWithColumns,
        /// <summary>
        /// Indexes
        /// </summary>
        Indexes,
        /// <summary>
        /// Foreign key constraints
        /// </summary>
        ForeignKeys,
        /// <summary>
        /// Stored procedures
        /// </summary>
        Procedures
    }
}
