using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.RelationalProvider
{
    /// <summary>
    /// Builds relational data source views from data sources and reads the data of their tables.
    /// </summary>
    public static class DataSourceViewManager
    {
        /// <summary>
        /// Generates a view of the named tables and views of the data source (of all of them
        /// when no name is given). Names are in the text form of <see cref="DbTableName"/>.
        /// </summary>
        /// <param name="dataSource">The data source to read.</param>
        /// <param name="commandTimeout">The command timeout in seconds, or null for the default.</param>
        /// <param name="update">Whether the statistics of the tables and columns are gathered.</param>
        /// <param name="loadRelations">Whether relations are made from the foreign keys.</param>
        /// <param name="unitNames">The names of the tables and views.</param>
        public static RelationalDataSourceView GenerateDataSourceView(RelationalDataSource dataSource, int? commandTimeout, bool update, bool loadRelations, params string[] unitNames)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            var generator = new RelationalDataSourceViewGenerator(dataSource.Provider) { CommandTimeout = commandTimeout };
            if (loadRelations)
            {
                generator.Tools.Add(new RelationFinder());
            }

            if (update)
            {
                generator.Tools.Add(new TableStatisticsProvider());
                generator.Tools.Add(new ColumnUniquenessStatisticsProvider());
                generator.Tools.Add(new ColumnWidthStatisticsProvider());
                generator.Tools.Add(new ColumnScaleStatisticsProvider());
            }

            return (RelationalDataSourceView)generator.Generate(dataSource, unitNames ?? new string[0]);
        }

        /// <summary>
        /// Reads the rows (or only the schema) of a table of the view.
        /// </summary>
        /// <param name="columns">The columns to read, or null for all columns of the table.</param>
        public static IDataReader GetTableData(DataSourceView dataSourceView, Table table, IEnumerable<Column> columns, GetDataBehavior behavior, int? timeout)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException("dataSourceView");
            }

            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            return new TableDataDescription(table, columns).GetData(dataSourceView, behavior, timeout);
        }

        /// <summary>
        /// Finds the named relational data source of a view; a view with one data source gives it
        /// for any name.
        /// </summary>
        public static RelationalDataSource FindDataSource(DataSourceView dataSourceView, string name)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException("dataSourceView");
            }

            var dataSource = dataSourceView.DataSources.Find(name);
            if (dataSource == null && dataSourceView.DataSources.Count == 1)
            {
                dataSource = dataSourceView.DataSources[0];
            }

            var relational = dataSource as RelationalDataSource;
            if (relational == null)
            {
                throw new InvalidOperationException(string.Format("The data source view has no relational data source '{0}'.", name));
            }

            return relational;
        }

        /// <summary>
        /// Reads the data of a table of a view, through its query for a logical table.
        /// </summary>
        private sealed class TableDataDescription : DataSourceViewUnitDescription
        {
            private readonly Table _table;
            private readonly List<Column> _columns;

            public TableDataDescription(Table table, IEnumerable<Column> columns)
                : base(table.DataSource, table.Description)
            {
                _table = table;
                _columns = columns == null ? null : columns.ToList();
            }

            internal override void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior)
            {
                var procedure = _table as StoredProcedureTable;
                if (procedure != null)
                {
                    new ProcedureDescription(procedure.DataSource, procedure.DbTableName, procedure.DbSchemaName,
                        procedure.Parameters.Select(x => new ProcedureParameterDescription(x.Name, x.DefaultValue))).PrepareCommand(command, factory, serverVersion, behavior);
                    return;
                }

                var syntax = factory.CreateSyntaxProvider();
                var columns = _columns ?? (_table.Columns.OfType<LogicalColumn>().Any() ? _table.Columns.ToList() : null);
                string select = columns == null ? "*" : string.Join(", ", columns.Select(x => GetColumnText(syntax, x)).ToArray());
                command.CommandType = CommandType.Text;
                command.CommandText = Select(factory, serverVersion, select, GetSource(syntax, _table, "t"), behavior);
            }

            internal override void Apply(GenerationContext context)
            {
                throw new NotSupportedException();
            }
        }
    }
}
