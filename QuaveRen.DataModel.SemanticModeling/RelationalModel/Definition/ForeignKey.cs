/*
 * Immutable foreign key description: schema and name go to the constraint base, the referenced key
 * is kept by name, and each relation pairs a local column with its target.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a foreign key constraint.
  /// </summary>
  public sealed class ForeignKey : Constraint
  {
    public ForeignKey(string schema, string name, string referencedKeyName, IEnumerable<ConstraintRelation> relations)
      : base(schema, name)
    {
      ReferencedKeyName = referencedKeyName;
      Relations = relations;
    }

    public string ReferencedKeyName { get; private set; }

    public IEnumerable<ConstraintRelation> Relations { get; private set; }
  }
}
