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
        Procedures,
        /// <summary>
        /// Unique keys (no provider returns any)
        /// </summary>
        UniqueKeys,
        /// <summary>
        /// Nothing (an empty result)
        /// </summary>
        Unknown,

        // The names the providers and their callers use for the same kinds: tables and views
        // without columns, with columns, indexes, foreign keys and procedures.
        Table = Tables,
        Base = Tables,
        Original = Tables,
        Views = TablesWithColumns,
        View = TablesWithColumns,
        Columns = TablesWithColumns,
        Schema = TablesWithColumns,
        Index = Indexes,
        Indices = Indexes,
        ForeignKey = ForeignKeys,
        Procedure = Procedures,
        StoredProcedures = Procedures,
        Routine = Procedures
    }
}
