/*
 * Adds a relation to the view for each foreign key constraint on a view table whose referenced
 * table and columns are all found in the view. It relies on the constraints that
 * TableDescription.Apply reads, so it finds relations only for tables generated with their keys. A
 * relation already made over the same source and target columns is not made again. The name is the
 * constraint's own, or FK_source_target when it has none, made unique among the view's relations.
 */
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools
{
    /// <summary>
    /// Makes a relation of each foreign key whose referenced table is in the view.
    /// </summary>
    public class RelationFinder : IDataSourceViewGeneratorTool
    {
        public void Run(DataSourceView dataSourceView)
        {
            var view = (RelationalDataSourceView)dataSourceView;
            // Iterates over a copy of the table list.
            foreach (var table in view.Tables.ToList())
            {
                foreach (var foreignKey in table.ForeignKeyConstraints)
                {
                    // SameSchema lets an empty schema on either side match.
                    var target = view.Tables.FirstOrDefault(x => x.DbTableName == foreignKey.ReferencedTable.TableName
                        && TableDescription.SameSchema(x.DbSchemaName, foreignKey.ReferencedTable.SchemaName));
                    if (target == null)
                    {
                        continue;
                    }

                    var targetColumns = foreignKey.ReferencedColumns.Select(x => target.Columns.Find(x)).ToList();
                    // A key whose referenced columns are missing from the target, or that has
                    // none, is skipped.
                    if (targetColumns.Contains(null) || targetColumns.Count == 0)
                    {
                        continue;
                    }

                    // A relation over the same columns is not made twice.
                    if (view.Relations.Any(x => x.SourceColumns.SequenceEqual(foreignKey.Columns) && x.DestinationColumns.SequenceEqual(targetColumns)))
                    {
                        continue;
                    }

                    var name = string.IsNullOrEmpty(foreignKey.DbConstraintName)
                        ? "FK_" + table.DbTableName + "_" + target.DbTableName
                        : foreignKey.DbConstraintName;
                    // Example: two unnamed keys from Orders to Customers both start from
                    // FK_Orders_Customers, and GetUniqueName keeps the second from reusing the
                    // first's name.
                    view.Relations.Add(new Relation(view.Relations.GetUniqueName(name), foreignKey.Columns, targetColumns));
                }
            }
        }
    }
}
