using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
    /// <summary>
    /// Represents a base class of all constraints.
    /// </summary>
    public abstract class Constraint : RelationalSchemaItem
    {
        /// <summary>
        /// Constraints always carry a schema argument, which may still be null.
        /// </summary>
        protected Constraint(string schema, string name):base(schema,name)
        {
        }
    }
}
