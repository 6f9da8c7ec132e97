/*
 * Maps a semantic-model attribute to its relational column. The entity's binding names a table in
 * the model's relational data source view, and the attribute's binding names a column in that
 * table. The result is null when a link is missing or either lookup fails.
 */
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls
{
  internal static class AttributeExtensions
  {
    public static Column GetAttributeColumn(this QuaveRen.DataModel.SemanticModeling.Definition.Attribute attribute)
    {
      if (attribute == null || attribute.Entity == null || attribute.SemanticModel == null || attribute.Binding == null)
        return null;

      var table = ((RelationalDataSourceView)attribute.SemanticModel.DataSourceView).Tables.Find(attribute.Entity.Binding.Name);
      if (table == null)
        return null;

      return table.Columns.Find(attribute.Binding.Name);
    }
  }
}
