namespace QuaveRen.DataModel.SemanticModeling.Data.Definition
{
    /// <summary>
    /// Restricts the items a schema request returns; the schema providers read it as a
    /// RelationalModel.Definition.SchemaFilter.
    /// </summary>
    public interface ISchemaFilter
    {
    }
}
