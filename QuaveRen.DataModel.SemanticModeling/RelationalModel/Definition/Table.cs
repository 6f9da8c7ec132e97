/*
 * Table schema item; its two constructors differ only in whether a description is stored, which
 * otherwise stays null.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a table.
  /// </summary>
  public sealed class Table : TableItem
  {
    public Table(string schema, string name, IEnumerable<Column> columns)
      : base(schema, name, columns)
    {
    }

    public Table(string schema, string name, IEnumerable<Column> columns, string description)
      : base(schema, name, columns, description)
    {
    }
  }
}
