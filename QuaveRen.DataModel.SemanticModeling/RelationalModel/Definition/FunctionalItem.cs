using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Base class for schema items that take parameters and return a result.
  /// </summary>
  public abstract class FunctionalItem : RelationalSchemaItem
  {
    /// <summary>
    /// Shared constructor for functions and procedures; the result parameter describes the returned
    /// value.
    /// </summary>
    protected FunctionalItem(string schema, string name, IEnumerable<Parameter> parameters, Parameter result)
      : base(schema, name)
    {
      Parameters = parameters;
      Result = result;
    }

    public IEnumerable<Parameter> Parameters { get; private set; }

    /// <summary>
    /// May be null when the item returns nothing.
    /// </summary>
    public Parameter Result { get; private set; }
  }
}
