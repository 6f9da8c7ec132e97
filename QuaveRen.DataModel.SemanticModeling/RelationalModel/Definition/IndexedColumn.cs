namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a column that is part of an index.
  /// </summary>
  public sealed class IndexedColumn
  {
    /// <summary>
    /// Holds the column name only; no sort order is kept.
    /// </summary>
    public IndexedColumn(string name)
    {
      Name = name;
    }

    public string Name { get; private set; }
  }
}
