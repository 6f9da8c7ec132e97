using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using SchemaColumn = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// Base of the units a relational data source view is generated from: each unit reads its
    /// schema or data from its data source and adds itself to a view.
    /// </summary>
    public abstract class DataSourceViewUnitDescription : IDataSourceViewUnitDescription
    {
        /// <summary>
        /// The number of rows read for <see cref="GetDataBehavior.Sample"/>.
        /// </summary>
        public const int SampleRowCount = 100;

        private readonly string _dataSource;
        private readonly string _description;

        protected DataSourceViewUnitDescription(string dataSource, string description)
        {
            _dataSource = dataSource;
            _description = description ?? string.Empty;
        }

        /// <summary>
        /// Gets the name of the data source of the unit.
        /// </summary>
        public string DataSource
        {
            get { return _dataSource; }
        }

        public string Description
        {
            get { return _description; }
        }

        public IDataReader GetData(DataSourceView dataSourceView, GetDataBehavior behavior)
        {
            return GetData(dataSourceView, behavior, null);
        }

        /// <summary>
        /// Runs the command of the unit on a new connection; disposing the reader closes it.
        /// </summary>
        public IDataReader GetData(DataSourceView dataSourceView, GetDataBehavior behavior, int? timeout)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException("dataSourceView");
            }

            var dataSource = DataSourceViewManager.FindDataSource(dataSourceView, DataSource);
            var connection = dataSource.CreateConnection();
            try
            {
                connection.Open();
                var command = CreateCommand(connection, dataSource, behavior, timeout);
                try
                {
                    return new OwningDataReader(Execute(command, behavior), command, connection);
                }
                catch
                {
                    command.Dispose();
                    throw;
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Adds the unit to the view being generated, or updates it there.
        /// </summary>
        internal abstract void Apply(GenerationContext context);

        /// <summary>
        /// Gives the command its text, type and parameters.
        /// </summary>
        internal abstract void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior);

        internal IDbCommand CreateCommand(IDbConnection connection, RelationalDataSource dataSource, GetDataBehavior behavior, int? timeout)
        {
            var command = connection.CreateCommand();
            if (timeout.HasValue)
            {
                command.CommandTimeout = timeout.Value;
            }

            var relationalConnection = connection as IRelationalDbConnection;
            PrepareCommand(command, dataSource.ProviderFactory, relationalConnection != null ? relationalConnection.ServerVersion : string.Empty, behavior);
            return command;
        }

        /// <summary>
        /// Runs the command; for the schema, with key information too, so that providers fill in
        /// the nullability of columns.
        /// </summary>
        internal static IDataReader Execute(IDbCommand command, GetDataBehavior behavior)
        {
            return behavior == GetDataBehavior.Schema ? command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo) : command.ExecuteReader();
        }

        /// <summary>
        /// Reads the result columns of the unit's command on the generation connection.
        /// </summary>
        internal List<SchemaColumn> ReadColumns(GenerationContext context)
        {
            using (var command = CreateCommand(context.GetConnection(DataSource), context.GetDataSource(DataSource), GetDataBehavior.Schema, context.CommandTimeout))
            using (var reader = Execute(command, GetDataBehavior.Schema))
            {
                return reader.GetSchema().OfType<SchemaColumn>().ToList();
            }
        }

        internal static Column CreateColumn(SchemaColumn schemaColumn)
        {
            return CopyFacets(new Column(schemaColumn.Name, schemaColumn.DataType), schemaColumn);
        }

        internal static Column CopyFacets(Column column, SchemaColumn schemaColumn)
        {
            column.Size = schemaColumn.Size;
            column.IsNullable = schemaColumn.IsNullable;
            column.IsAutoIncrement = schemaColumn.IsAutoIncrement;
            column.IsLong = schemaColumn.IsLong;
            column.NumericPrecision = schemaColumn.NumericPrecision;
            column.NumericScale = schemaColumn.NumericScale;
            return column;
        }

        /// <summary>
        /// The select-list text of a column: its delimited name, or its expression named after it.
        /// </summary>
        internal static string GetColumnText(SyntaxProvider syntax, Column column)
        {
            var logicalColumn = column as LogicalColumn;
            return logicalColumn != null
                ? "(" + logicalColumn.Expression + ") AS " + SqlText.Delimit(syntax, column.Name)
                : SqlText.Delimit(syntax, column.Name);
        }

        /// <summary>
        /// The FROM clause source of a table: its delimited name, or its query in parentheses.
        /// </summary>
        internal static string GetSource(SyntaxProvider syntax, Table table, string alias)
        {
            var logicalTable = table as LogicalTable;
            if (logicalTable != null)
            {
                return "(" + logicalTable.QueryText + ") " + SqlText.Delimit(syntax, alias);
            }

            return SqlText.TableName(syntax, table.DbSchemaName, table.DbTableName) + " " + SqlText.Delimit(syntax, alias);
        }

        /// <summary>
        /// "SELECT {columns} FROM {source}", limited to <see cref="SampleRowCount"/> rows for a
        /// sample.
        /// </summary>
        internal static string Select(DataProviderFactory factory, string serverVersion, string columns, string source, GetDataBehavior behavior)
        {
            if (behavior == GetDataBehavior.Sample)
            {
                source = factory.CreateStatisticsProvider().GetSampleFormat(serverVersion, source, "s", SemanticModeling.RelationalModel.Definition.TableType.Query, SampleRowCount);
            }

            return "SELECT " + columns + " FROM " + source;
        }

        /// <summary>
        /// Replaces a table of the view by a newly read one: the friendly name, description and
        /// logical columns of the old table are kept, and relations are moved to the new columns
        /// (those whose columns are gone are dropped).
        /// </summary>
        internal static void ReplaceTable(RelationalDataSourceView view, Table table)
        {
            var old = view.Tables.Find(table.Name);
            if (old == null)
            {
                view.Tables.Add(table);
                return;
            }

            table.FriendlyName = old.FriendlyName == old.DbTableName ? null : old.FriendlyName;
            if (string.IsNullOrEmpty(table.Description))
            {
                table.Description = old.Description;
            }

            foreach (var column in old.Columns)
            {
                var current = table.Columns.Find(column.Name);
                if (column is LogicalColumn && current == null)
                {
                    var copy = new LogicalColumn(column.Name, column.Type, ((LogicalColumn)column).Expression) { Description = column.Description };
                    table.Columns.Add(copy);
                }
                else if (current != null)
                {
                    if (column.FriendlyName != column.DbColumnName)
                    {
                        current.FriendlyName = column.FriendlyName;
                    }

                    current.Description = column.Description;
                }
            }

            view.Tables[view.Tables.IndexOf(old)] = table;
            foreach (var relation in view.Relations.Where(x => x.SourceTable == old || x.DestinationTable == old).ToList())
            {
                var index = view.Relations.IndexOf(relation);
                var sources = relation.SourceColumns.Select(x => x.Table == old ? table.Columns.Find(x.Name) : x).ToList();
                var destinations = relation.DestinationColumns.Select(x => x.Table == old ? table.Columns.Find(x.Name) : x).ToList();
                view.Relations.RemoveAt(index);
                if (sources.Contains(null) || destinations.Contains(null))
                {
                    continue;
                }

                var moved = relation is LogicalRelation
                    ? new LogicalRelation(relation.Name, sources, destinations)
                    : new Relation(relation.Name, sources, destinations);
                moved.Description = relation.Description;
                view.Relations.Insert(index, moved);
            }
        }
    }
}
