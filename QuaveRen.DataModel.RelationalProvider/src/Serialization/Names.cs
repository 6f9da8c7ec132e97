/*
 * Holds the XML names as string constants, each spelled exactly like its identifier. Because they
 * are const, each value is compiled into the code that uses it, so changing a string changes the
 * name at every reference, while renaming an identifier leaves the XML names untouched.
 */
namespace QuaveRen.DataModel.RelationalProvider.Serialization
{
    /// <summary>
    /// The element and attribute names of the data source view XML.
    /// </summary>
    internal static class Names
    {
        public const string DataSourceView = "DataSourceView";
        public const string Provider = "Provider";
        public const string Name = "Name";
        public const string Description = "Description";
        public const string SchemaVersion = "SchemaVersion";
        /// <summary>
        /// Differs from DataSource only by the trailing s, as Tables and Table or Relations and
        /// Relation do; a swapped pair still compiles, so check which name a call needs.
        /// </summary>
        public const string DataSources = "DataSources";
        public const string DataSource = "DataSource";
        public const string ConnectionString = "ConnectionString";
        public const string Tables = "Tables";
        public const string Table = "Table";
        public const string LogicalTable = "LogicalTable";
        public const string StoredProcedureTable = "StoredProcedureTable";
        /// <summary>
        /// Inside Names this member hides System.Type, so code added to this class must write
        /// System.Type to mean the type.
        /// </summary>
        public const string Type = "Type";
        public const string DbTableName = "DbTableName";
        public const string DbSchemaName = "DbSchemaName";
        public const string FriendlyName = "FriendlyName";
        public const string QueryText = "QueryText";
        public const string Parameter = "Parameter";
        public const string Mode = "Mode";
        public const string NativeType = "NativeType";
        public const string Column = "Column";
        public const string LogicalColumn = "LogicalColumn";
        public const string DbColumnName = "DbColumnName";
        public const string Size = "Size";
        /// <summary>
        /// Within this class this member likewise hides System.Nullable.
        /// </summary>
        public const string Nullable = "Nullable";
        public const string AutoIncrement = "AutoIncrement";
        public const string Long = "Long";
        public const string Precision = "Precision";
        public const string Scale = "Scale";
        public const string Expression = "Expression";
        public const string UniqueConstraint = "UniqueConstraint";
        public const string PrimaryKey = "PrimaryKey";
        public const string ColumnRef = "ColumnRef";
        public const string ForeignKeyConstraint = "ForeignKeyConstraint";
        public const string ReferencedSchema = "ReferencedSchema";
        public const string ReferencedTable = "ReferencedTable";
        public const string ReferencedName = "ReferencedName";
        public const string Statistic = "Statistic";
        public const string Value = "Value";
        public const string ValueType = "ValueType";
        public const string Relations = "Relations";
        public const string Relation = "Relation";
        public const string LogicalRelation = "LogicalRelation";
        public const string SourceTable = "SourceTable";
        public const string DestinationTable = "DestinationTable";
        public const string ColumnPair = "ColumnPair";
        public const string Source = "Source";
        public const string Destination = "Destination";
        public const string RelationEnd = "RelationEnd";
    }
}
