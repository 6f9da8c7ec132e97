/*
 * Immutable index description whose primary-key and uniqueness flags are set independently, with
 * its columns listed by name in the order given.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents an index.
  /// </summary>
  public sealed class Index : Constraint
  {
    public Index(string schema, string name, bool isPrimaryKey, bool isUnique, IEnumerable<IndexedColumn> columns)
      : base(schema, name)
    {
      IsPrimaryKey = isPrimaryKey;
      IsUnique = isUnique;
      // Keeps the caller's sequence itself; it is not copied.
      Columns = columns;
    }

    public bool IsPrimaryKey { get; private set; }

    public bool IsUnique { get; private set; }

    public IEnumerable<IndexedColumn> Columns { get; private set; }
  }
}
