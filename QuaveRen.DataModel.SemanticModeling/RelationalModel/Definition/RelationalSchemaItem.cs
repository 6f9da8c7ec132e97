/*
 * Adds a schema name to a schema item; the one-argument constructor leaves Schema null, and it
 * cannot change after construction.
 */
using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
    public abstract class RelationalSchemaItem : SchemaItem
    {
        protected RelationalSchemaItem(string name)
            : base(name)
        {
        }

        protected RelationalSchemaItem(string schema, string name)
            : base(name)
        {
            Schema = schema;
        }

        public string Schema
        {
            get;
            private set;
        }
    }
}
