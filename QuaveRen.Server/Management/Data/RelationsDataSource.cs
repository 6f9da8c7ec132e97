/*
 * Lists and creates relations between tables of a relational data source view. SelectRelations
 * merges logical relations stored in the view with foreign keys read from the database schema,
 * turns both into RelationContract objects and sorts them by name. The two insert methods each
 * build a one-item relation description, get a generator from ServiceFactory, and regenerate the
 * view inside a connection-string token scope, replacing the model's view with the result.
 * InsertRelation calls SelectRelations to find the columns of an existing relation by its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;
using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;
using DataSource = QuaveRen.DataModel.SemanticModeling.Definition.DataSource;

namespace QuaveRen.Server.Management.Data
{
    public static class RelationsDataSource
    {
        /// <summary>
        /// Passed as the builder name of every logical relation description built in
        /// InsertLogicalRelation.
        /// </summary>
        public const string BuilderName = "Sidewinder";

        public static IEnumerable<RelationContract> SelectRelations(DataSourceView dsv, Table table)
        {
            if (dsv == null)
            {
                throw new ArgumentNullException("dsv");
            }

            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            // The cast throws InvalidCastException when the view is not a
            // RelationalDataSourceView.
            var rdsv = (RelationalDataSourceView)dsv;
            var relations = rdsv.Relations.Find(table);
            // Only LogicalRelation items are kept from the stored relations; database relations
            // are taken from the schema foreign keys below. The query is deferred and runs when
            // the result is enumerated.
            var logicalRelations =
                from x in relations
                where x is LogicalRelation
                select RelationContract.CreateFromRelation(x);
            // No schema filter is passed, so every foreign key is read and then matched on the
            // table's DbTableName.
            var dbRelations = GetDbRelations(dsv, table.DbTableName);
            // Logical relations come first in the concatenation, and since orderby is a stable
            // sort they stay ahead of database relations that have the same name.
            return from x in logicalRelations.Concat(dbRelations)
                   orderby x.Name
                   select x;
        }

        public static void InsertLogicalRelation(
            SemanticModel model, string baseTableName, IEnumerable<string> baseColumnNames,
            string relatedTableName, IEnumerable<string> relatedColumnNames,
            string name, string description)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (string.IsNullOrEmpty(baseTableName))
            {
                throw new ArgumentException("The source table name should not be null or empty.", "baseTableName");
            }

            if (string.IsNullOrEmpty(relatedTableName))
            {
                throw new ArgumentException("The target table name should not be null or empty.", "relatedTableName");
            }

            // Only the first data source of the view is used, and both tables are looked up in
            // that same view.
            RelationalDataSourceView dsv = (RelationalDataSourceView)model.DataSourceView;
            QuaveRen.DataModel.SemanticModeling.Definition.DataSource dataSource = dsv.DataSources[0];
            Table baseTable = dsv.Tables.Find(baseTableName);
            Table relatedTable = dsv.Tables.Find(relatedTableName);

            // ToList resolves the column names right away; a null name sequence makes Select throw
            // ArgumentNullException.
            var baseColumns = baseColumnNames.Select(x => baseTable.Columns.Find(x)).ToList();
            var relatedColumns = relatedColumnNames.Select(x => relatedTable.Columns.Find(x)).ToList();

            // The same one-item array goes to both the generator factory and GenerateUnits.
            var relations = new[] { new LogicalRelationDescription(dataSource.Name, BuilderName, baseColumns, relatedColumns, name, description) };

            var generationTools = ServiceFactory.Get<IGeneratorFactory>()
                .CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), relations);

            // The regenerated view is made while the token state is alive and is stored on both
            // the state and the model before the state is disposed.
            using (var state = ConnectionStringFacility.ProcessConnectionStringTokens(dsv))
            {
                model.DataSourceView = state.DataSourceView = generationTools.GenerateUnits(dsv, relations);
            }
        }

        /// <summary>
        /// There are no argument checks here. binding must equal the Name of a relation returned by
        /// SelectRelations; if none matches, relation is null and building the description throws
        /// NullReferenceException.
        /// </summary>
        public static void InsertRelation(SemanticModel model, Table table, string binding, string description)
        {
            RelationalDataSourceView dsv = (RelationalDataSourceView)model.DataSourceView;
            // First throws InvalidOperationException when the view has no data sources.
            var dataSource = dsv.DataSources.First();

            var relation = SelectRelations(dsv, table).FirstOrDefault(x => x.Name == binding);
            var relations = new[] { new RelationDescription(
                dataSource.Name, relation.SourceColumns.ToList(), relation.TargetColumns.ToList(),
                binding, description) };

            var generationTools = ServiceFactory.Get<IGeneratorFactory>()
                .CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), relations);

            using (var state = ConnectionStringFacility.ProcessConnectionStringTokens(dsv))
            {
                model.DataSourceView = state.DataSourceView = generationTools.GenerateUnits(dsv, relations);
            }
        }

        /// <summary>
        /// This is an iterator, so the schema is only read on the first MoveNext, and it is read
        /// again on each new enumeration.
        /// </summary>
        private static IEnumerable<RelationContract> GetDbRelations(DataSourceView dataSourceView, string tableName, SchemaFilter filter = null)
        {
            // OfType drops any schema items that are not ForeignKey objects.
            var foreignKeys = dataSourceView.GetSchema(SchemaType.ForeignKey, filter).OfType<ForeignKey>();
            var dsv = (RelationalDataSourceView)dataSourceView;

            using (var enumerator = foreignKeys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var foreignKey = enumerator.Current;
                    // The first column pair supplies the table names and schemas. First throws if
                    // a key has no pairs.
                    var relation = foreignKey.Relations.First();

                    string sourceTableName = relation.Source.TableName;
                    string sourceTableSchema = relation.Source.TableSchema;
                    string targetTableName = relation.Target.TableName;
                    string targetTableSchema = relation.Target.TableSchema;
                    // Only table names are compared, not schemas. For example, with tableName
                    // "Orders", keys on sales.Orders and archive.Orders both pass this check.
                    if (sourceTableName != tableName && targetTableName != tableName) continue;

                    var sourceColumnNames = new List<string>();
                    var targetColumnNames = new List<string>();
                    // Each pair adds one source name and one target name in matching order, so a
                    // key over two columns gives two names on each side.
                    foreach (var fkRelation in foreignKey.Relations)
                    {
                        sourceColumnNames.Add(fkRelation.Source.ColumnName);
                        targetColumnNames.Add(fkRelation.Target.ColumnName);
                    }

                    // Unlike the name check above, the lookups use the schema too.
                    var sourceTable = dsv.Tables.Find(sourceTableName, sourceTableSchema);
                    var targetTable = dsv.Tables.Find(targetTableName, targetTableSchema);

                    // Collects the table's columns whose DbColumnName is in the list, plus the
                    // columns of unique and foreign key constraints whose DbConstraintName is in
                    // the list. A null table gives an empty list, and a column matched by more
                    // than one rule is added more than once.
                    Func<Table, IEnumerable<string>, IEnumerable<Column>> selector = (table, columnNames) =>
                    {
                        var columns = new List<Column>();
                        if (table != null)
                        {
                            columns.AddRange(table.Columns.Where(x => columnNames.Contains(x.DbColumnName)));
                            columns.AddRange(table.UniqueConstraints.Where(x => columnNames.Contains(x.DbConstraintName)).SelectMany(x => x.Columns));
                            columns.AddRange(table.ForeignKeyConstraints.Where(x => columnNames.Contains(x.DbConstraintName)).SelectMany(x => x.Columns));
                        }
                        return columns;
                    };

                    // Schema foreign keys carry no description, so it is set to empty, and
                    // IsLogicalRelation is false.
                    yield return new RelationContract
                    {
                        Name = foreignKey.Name,
                        Description = string.Empty,
                        SourceTableName = sourceTableName,
                        SourceTableSchema = sourceTableSchema,
                        SourceTable = sourceTable,
                        TargetTableName = targetTableName,
                        TargetTableSchema = targetTableSchema,
                        TargetTable = targetTable,
                        IsLogicalRelation = false,
                        SourceColumns = selector(sourceTable, sourceColumnNames),
                        SourceColumnNames = sourceColumnNames,
                        TargetColumns = selector(targetTable, targetColumnNames),
                        TargetColumnNames = targetColumnNames,
                    };
                }
            }
        }
    }

    /// <summary>
    /// A flat shape that holds both logical and database relations, so SelectRelations can merge
    /// and sort them together.
    /// </summary>
    public sealed class RelationContract
    {
        /// <summary>
        /// Table names and schemas come from DbTableName and DbSchemaName. The column lists are
        /// copied with ToList, but the name sequences are lazy Selects over the relation's columns.
        /// </summary>
        public static RelationContract CreateFromRelation(Relation relation)
        {
            return new RelationContract
            {
                Name = relation.Name,
                Description = relation.Description,
                IsLogicalRelation = relation is LogicalRelation,
                SourceTableName = relation.SourceTable.DbTableName,
                SourceTableSchema = relation.SourceTable.DbSchemaName,
                SourceTable = relation.SourceTable,
                TargetTableName = relation.DestinationTable.DbTableName,
                TargetTableSchema = relation.DestinationTable.DbSchemaName,
                TargetTable = relation.DestinationTable,
                SourceColumns = relation.SourceColumns.ToList(),
                SourceColumnNames = relation.SourceColumns.Select(x => x.DbColumnName),
                TargetColumns = relation.DestinationColumns.ToList(),
                TargetColumnNames = relation.DestinationColumns.Select(x => x.DbColumnName),
            };
        }

        public string Name { get; set; }
        public string SourceTableName { get; set; }
        public string SourceTableSchema { get; set; }
        public Table SourceTable { get; set; }
        public string TargetTableName { get; set; }
        public string TargetTableSchema { get; set; }
        public Table TargetTable { get; set; }
        public string Description { get; set; }
        public bool IsLogicalRelation { get; set; }
        /// <summary>
        /// Holds the columns resolved in the view, kept apart from the raw names because a schema
        /// key's names may match no column in the view.
        /// </summary>
        public IEnumerable<Column> SourceColumns { get; set; }
        public IEnumerable<string> SourceColumnNames { get; set; }
        public IEnumerable<Column> TargetColumns { get; set; }
        public IEnumerable<string> TargetColumnNames { get; set; }
    }
}
