using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;

namespace QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools
{
    /// <summary>
    /// Base of the tools that read statistics of the tables of a view from their data sources
    /// and keep them in the tables' and columns' StatisticalProperties.
    /// </summary>
    public abstract class StatisticsProvider : IDataSourceViewGeneratorTool
    {
        private readonly HashSet<DbTableName> _tables = new HashSet<DbTableName>();

        /// <summary>
        /// Gets the tables to read; all tables of the view when empty.
        /// </summary>
        public ICollection<DbTableName> Tables
        {
            get { return _tables; }
        }

        /// <summary>
        /// Gets or sets the command timeout in seconds, or null for the default.
        /// </summary>
        public int? CommandTimeout { get; set; }

        public void Run(DataSourceView dataSourceView)
        {
            var view = (RelationalDataSourceView)dataSourceView;
            var tables = view.Tables.Where(x => !(x is StoredProcedureTable)
                && (_tables.Count == 0 || _tables.Contains(new DbTableName(x.DbSchemaName, x.DbTableName))));
            foreach (var group in tables.GroupBy(x => x.DataSource))
            {
                var dataSource = DataSourceViewManager.FindDataSource(view, group.Key);
                var factory = dataSource.ProviderFactory;
                using (var connection = (IRelationalDbConnection)dataSource.CreateConnection())
                {
                    connection.Open();
                    foreach (var table in group)
                    {
                        Collect(connection, factory, table);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the statistics of one table.
        /// </summary>
        protected abstract void Collect(IRelationalDbConnection connection, DataProviderFactory factory, Table table);

        /// <summary>
        /// Runs "SELECT {expressions} FROM {table}" and returns the values of its one row; an
        /// empty list for no expression.
        /// </summary>
        protected object[] SelectValues(IRelationalDbConnection connection, DataProviderFactory factory, Table table, IList<string> expressions)
        {
            if (expressions.Count == 0)
            {
                return new object[0];
            }

            var syntax = factory.CreateSyntaxProvider();
            using (var command = connection.CreateCommand())
            {
                if (CommandTimeout.HasValue)
                {
                    command.CommandTimeout = CommandTimeout.Value;
                }

                command.CommandText = "SELECT " + string.Join(", ", expressions.ToArray()) + " FROM " + DataSourceViewUnitDescription.GetSource(syntax, table, "t");
                using (var reader = command.ExecuteReader())
                {
                    var values = new object[expressions.Count];
                    if (reader.Read())
                    {
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = reader.GetValue(i);
                        }
                    }

                    return values;
                }
            }
        }

        /// <summary>
        /// Whether the values of the column can be compared and counted (not binary or long).
        /// </summary>
        protected static bool IsComparable(Column column)
        {
            return !column.IsLong && column.Type != typeof(byte[]) && column.Type != typeof(object);
        }
    }

    /// <summary>
    /// Reads the number of rows of each table ("RowCount").
    /// </summary>
    public class TableStatisticsProvider : StatisticsProvider
    {
        public const string RowCount = "RowCount";

        protected override void Collect(IRelationalDbConnection connection, DataProviderFactory factory, Table table)
        {
            ulong? count;
            if (table is LogicalTable)
            {
                var value = SelectValues(connection, factory, table, new[] { factory.CreateSyntaxProvider().FunctionFormatter.FormatCount("1") })[0];
                count = value == null || value is DBNull ? (ulong?)null : Convert.ToUInt64(value);
            }
            else
            {
                count = factory.CreateStatisticsProvider().GetTableRowCount(connection, table.DbSchemaName, table.DbTableName);
            }

            if (count.HasValue)
            {
                table.StatisticalProperties[RowCount] = count.Value;
            }
        }
    }

    /// <summary>
    /// Reads the number of distinct values of each column ("DistinctCount") and its share of
    /// the rows ("Uniqueness", 0 to 1).
    /// </summary>
    public class ColumnUniquenessStatisticsProvider : StatisticsProvider
    {
        public const string DistinctCount = "DistinctCount";
        public const string Uniqueness = "Uniqueness";

        protected override void Collect(IRelationalDbConnection connection, DataProviderFactory factory, Table table)
        {
            var syntax = factory.CreateSyntaxProvider();
            var columns = table.Columns.Where(x => !(x is LogicalColumn) && IsComparable(x)).ToList();
            var expressions = columns.Select(x => syntax.FunctionFormatter.FormatCountDistinct(SqlText.Delimit(syntax, x.Name))).ToList();
            expressions.Add(syntax.FunctionFormatter.FormatCount("1"));
            var values = SelectValues(connection, factory, table, expressions);
            var rows = Convert.ToDouble(values[values.Length - 1] is DBNull ? 0 : values[values.Length - 1]);
            for (int i = 0; i < columns.Count; i++)
            {
                if (values[i] == null || values[i] is DBNull)
                {
                    continue;
                }

                var distinct = Convert.ToUInt64(values[i]);
                columns[i].StatisticalProperties[DistinctCount] = distinct;
                columns[i].StatisticalProperties[Uniqueness] = rows > 0 ? distinct / rows : 0d;
            }
        }
    }

    /// <summary>
    /// Reads the greatest length of the values of each text column ("Width").
    /// </summary>
    public class ColumnWidthStatisticsProvider : StatisticsProvider
    {
        public const string Width = "Width";

        protected override void Collect(IRelationalDbConnection connection, DataProviderFactory factory, Table table)
        {
            var syntax = factory.CreateSyntaxProvider();
            var columns = table.Columns.Where(x => !(x is LogicalColumn) && x.Type == typeof(string) && !x.IsLong).ToList();
            var values = SelectValues(connection, factory, table,
                columns.Select(x => syntax.FunctionFormatter.FormatMax(syntax.FunctionFormatter.FormatLength(SqlText.Delimit(syntax, x.Name)))).ToList());
            for (int i = 0; i < columns.Count; i++)
            {
                columns[i].StatisticalProperties[Width] = values[i] == null || values[i] is DBNull ? 0 : Convert.ToInt32(values[i]);
            }
        }
    }

    /// <summary>
    /// Gives each non-integral number column the number of its decimal places ("Scale"): the
    /// scale its data source declares, or 2 when it declares none.
    /// </summary>
    public class ColumnScaleStatisticsProvider : StatisticsProvider
    {
        public const string Scale = "Scale";
        private const int DefaultScale = 2;

        protected override void Collect(IRelationalDbConnection connection, DataProviderFactory factory, Table table)
        {
            foreach (var column in table.Columns.Where(x => x.Type == typeof(decimal) || x.Type == typeof(double) || x.Type == typeof(float)))
            {
                column.StatisticalProperties[Scale] = column.NumericScale > 0 && column.NumericScale < byte.MaxValue ? column.NumericScale : DefaultScale;
            }
        }
    }
}
