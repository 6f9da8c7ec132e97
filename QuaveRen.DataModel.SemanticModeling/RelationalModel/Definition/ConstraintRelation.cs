namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a link between a source column and a target column.
  /// </summary>
  public sealed class ConstraintRelation
  {
    /// <summary>
    /// Pairs a source column with the target column it references; either may be null.
    /// </summary>
    public ConstraintRelation(ColumnReference source, ColumnReference target)
    {
      Source = source;
      Target = target;
    }

    public ColumnReference Source { get; private set; }

    public ColumnReference Target { get; private set; }
  }
}
