/*
 * Common base for tables and views, holding their columns and an optional description.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Base class for schema items that hold columns.
  /// </summary>
  public abstract class TableItem : RelationalSchemaItem
  {
    protected TableItem(string schema, string name, IEnumerable<Column> columns)
      : base(schema, name)
    {
      Columns = columns;
    }

    /// <summary>
    /// Chains to the three-argument constructor, so the columns are set before the description;
    /// without this overload, Description stays null.
    /// </summary>
    protected TableItem(string schema, string name, IEnumerable<Column> columns, string description)
      : this(schema, name, columns)
    {
      Description = description;
    }

    public IEnumerable<Column> Columns { get; private set; }

    public string Description { get; private set; }
  }
}
