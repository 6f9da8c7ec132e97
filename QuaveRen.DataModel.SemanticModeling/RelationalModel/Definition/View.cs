/*
 * View schema item; as with Table, the only difference between its constructors is the optional
 * description.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a view.
  /// </summary>
  public sealed class View : TableItem
  {
    public View(string schema, string name, IEnumerable<Column> columns)
      : base(schema, name, columns)
    {
    }

    public View(string schema, string name, IEnumerable<Column> columns, string description)
      : base(schema, name, columns, description)
    {
    }
  }
}
