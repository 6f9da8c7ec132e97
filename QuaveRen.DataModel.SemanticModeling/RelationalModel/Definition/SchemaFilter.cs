/*
 * Immutable filter value for schema retrieval that stores a catalog, schema and item name, holding
 * any unset part as null.
 */
using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Restricts schema retrieval to a catalog, schema and item name.
  /// </summary>
  public sealed class SchemaFilter : ISchemaFilter
  {
    public SchemaFilter(string schemaName, string schemaItemName)
      : this(schemaName, schemaItemName, null)
    {
    }

    public SchemaFilter(string schemaName, string schemaItemName, string catalogName)
    {
      // Empty strings become null for every part. For example, SchemaFilter("", "Orders") gives a
      // null schema, the item name Orders, and, through the two-argument constructor, a null
      // catalog.
      CatalogName = string.IsNullOrEmpty(catalogName) ? null : catalogName;
      SchemaName = string.IsNullOrEmpty(schemaName) ? null : schemaName;
      SchemaItemName = string.IsNullOrEmpty(schemaItemName) ? null : schemaItemName;
    }

    public string CatalogName { get; private set; }

    public string SchemaName { get; private set; }

    public string SchemaItemName { get; private set; }
  }
}
