/*
 * Function schema item; its parameters and result are kept by the functional base, and it adds
 * nothing of its own.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a database function.
  /// </summary>
  public sealed class Function : FunctionalItem
  {
    public Function(string schema, string name, IEnumerable<Parameter> parameters, Parameter result)
      : base(schema, name, parameters, result)
    {
    }
  }
}
