/*
 * Finds the physical table column behind a semantic model attribute. It looks up the entity
 * binding's name as a table, then the attribute binding's name as a column in that table. It
 * returns null if any link in that chain is missing.
 */
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal static class AttributeExtensions
    {
        public static Column GetAttributeColumn(this Attribute attribute)
        {
            if ((attribute == null) || (attribute.Entity == null) || (attribute.Entity.Binding == null) || (attribute.SemanticModel == null) || (attribute.Binding == null))
            {
                return null;
            }
            // The cast requires a relational data source view; any other kind throws
            // InvalidCastException.
            var dsv = (RelationalDataSourceView)attribute.SemanticModel.DataSourceView;
            var table = dsv.Tables.Find(attribute.Entity.Binding.Name);
            if (table == null)
            {
                return null;
            }
            return table.Columns.Find(attribute.Binding.Name);
        }
    }
}
