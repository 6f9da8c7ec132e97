/*
 * Stored procedure schema item; it has the same shape as Function, so only the type tells the two
 * apart.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a stored procedure.
  /// </summary>
  public sealed class Procedure : FunctionalItem
  {
    public Procedure(string schema, string name, IEnumerable<Parameter> parameters, Parameter result)
      : base(schema, name, parameters, result)
    {
    }
  }
}
