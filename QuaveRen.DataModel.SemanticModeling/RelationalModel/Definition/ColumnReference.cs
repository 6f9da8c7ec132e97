namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a reference to a column of a table.
  /// </summary>
  public sealed class ColumnReference
  {
    /// <summary>
    /// Names a column by schema, table and column name; no value is checked.
    /// </summary>
    public ColumnReference(string tableSchema, string tableName, string columnName)
    {
      TableSchema = tableSchema;
      TableName = tableName;
      ColumnName = columnName;
    }

    public string TableSchema { get; private set; }

    public string TableName { get; private set; }

    public string ColumnName { get; private set; }
  }
}
