/*
 * Builds and refreshes relational data source views. Generate lists the tables and views in a
 * relational data source's schema and makes one table or view description for each one, or for
 * each name given. Regenerate rebuilds descriptions from tables already in a view. Both pass their
 * descriptions to GenerateUnits, which applies them in order under one GenerationContext, then
 * links foreign keys, then runs the tools in collection order. Linking comes after all units so
 * that every target table is present, and the tools see the finished, linked view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using SchemaTable = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Table;
using SchemaView = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.View;
using TableItem = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.TableItem;
using TableType = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.TableType;

namespace QuaveRen.DataModel.RelationalProvider.Generation
{
    /// <summary>
    /// Generates relational data source views: it applies unit descriptions to a view, links the
    /// foreign keys to the keys they refer to and then runs its tools on the view.
    /// </summary>
    public class RelationalDataSourceViewGenerator : IDataSourceViewGenerator
    {
        /// <summary>
        /// Tools run after every generation in insertion order, and each tool changes the view in
        /// place.
        /// </summary>
        private readonly Collection<IDataSourceViewGeneratorTool> _tools = new Collection<IDataSourceViewGeneratorTool>();

        /// <param name="provider">The name of the data provider of the data sources ("SQLITE").</param>
        public RelationalDataSourceViewGenerator(string provider)
        {
            Provider = provider;
        }

        /// <summary>
        /// Gets the name of the data provider the generator was made for.
        /// </summary>
        public string Provider { get; private set; }

        /// <summary>
        /// Handed to the GenerationContext for unit commands and copied to statistics providers
        /// that have no timeout of their own.
        /// </summary>
        public int? CommandTimeout { get; set; }

        public ICollection<IDataSourceViewGeneratorTool> Tools
        {
            get { return _tools; }
        }

        /// <summary>
        /// Generates a view of the named tables and views of the data source, or of all of them
        /// when no name is given.
        /// </summary>
        public DataSourceView Generate(DataSource dataSource, params string[] names)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            if (!(dataSource is RelationalDataSource))
            {
                throw new NotSupportedException(string.Format("The data source of type {0} is not supported.", dataSource.GetType()));
            }

            var view = new RelationalDataSourceView { Name = dataSource.Name, Description = dataSource.Description };
            view.DataSources.Add(dataSource);

            List<TableItem> items;
            using (var connection = dataSource.CreateConnection())
            {
                connection.Open();
                // The schema items are copied into a list before the connection is disposed,
                // because names are matched against them afterwards.
                items = connection.GetDataSourceSchema(SchemaType.Tables).OfType<TableItem>().ToList();
            }

            var units = new List<IDataSourceViewUnitDescription>();
            if (names == null || names.Length == 0)
            {
                // With no names, each schema item becomes a description: items of type SchemaView
                // become view descriptions, and all others become table descriptions.
                units.AddRange(items.Select(x => CreateDescription(dataSource.Name, x is SchemaView, x.Name, x.Schema)));
            }
            else
            {
                foreach (var name in names)
                {
                    var dbName = new DbTableName(name);
                    // A match needs both the table name and the schema, compared by
                    // TableDescription.SameSchema.
                    var item = items.FirstOrDefault(x => x.Name == dbName.TableName && TableDescription.SameSchema(x.Schema, dbName.SchemaName));
                    // A name with no matching item still gets a unit. The item is null, so the
                    // unit is a table description that uses the schema taken from the name.
                    units.Add(CreateDescription(dataSource.Name, item is SchemaView, dbName.TableName, item != null ? item.Schema : dbName.SchemaName));
                }
            }

            return GenerateUnits(view, units);
        }

        /// <summary>
        /// Reads the named tables of the view again from their data source (all tables when no
        /// name is given).
        /// </summary>
        public DataSourceView Regenerate(DataSourceView dataSourceView, params string[] names)
        {
            var view = CheckView(dataSourceView);
            // Names that are not tables of the view are dropped without an error.
            var tables = names == null || names.Length == 0
                ? view.Tables.ToList()
                : names.Select(x => view.Tables.Find(x)).Where(x => x != null).ToList();
            var units = new List<IDataSourceViewUnitDescription>();
            foreach (var table in tables)
            {
                if (table is LogicalTable)
                {
                    // Logical tables are rebuilt from their stored query text and keep their
                    // description.
                    units.Add(new LogicalTableDescription(table.DataSource, table.DbTableName, table.DbSchemaName, ((LogicalTable)table).QueryText, table.Description));
                }
                else if (table is StoredProcedureTable)
                {
                    // Stored procedure tables keep each parameter's name and default value, so the
                    // procedure is called the same way again.
                    units.Add(new ProcedureDescription(table.DataSource, table.DbTableName, table.DbSchemaName,
                        ((StoredProcedureTable)table).Parameters.Select(x => new ProcedureParameterDescription(x.Name, x.DefaultValue))));
                }
                else
                {
                    // Other tables become view or table descriptions according to their stored
                    // type.
                    units.Add(CreateDescription(table.DataSource, table.Type == TableType.View, table.DbTableName, table.DbSchemaName));
                }
            }

            return GenerateUnits(view, units);
        }

        /// <summary>
        /// Applies the units to the view, in order, and runs the tools; the view is changed in
        /// place and returned.
        /// </summary>
        public DataSourceView GenerateUnits(DataSourceView dataSourceView, IEnumerable<IDataSourceViewUnitDescription> unitDescriptions)
        {
            var view = CheckView(dataSourceView);
            if (unitDescriptions == null)
            {
                throw new ArgumentNullException("unitDescriptions");
            }

            // One context is shared by all units and is disposed before linking and the tools run.
            using (var context = new GenerationContext(view, CommandTimeout))
            {
                foreach (var unit in unitDescriptions)
                {
                    var description = unit as DataSourceViewUnitDescription;
                    if (description == null)
                    {
                        // A null unit, or one not derived from DataSourceViewUnitDescription,
                        // stops the loop. Units applied before it have already changed the view.
                        throw new NotSupportedException(string.Format("The unit description of type {0} is not supported.", unit == null ? "null" : unit.GetType().ToString()));
                    }

                    description.Apply(context);
                }
            }

            // Linking runs after every unit, so a foreign key that points to a table added by a
            // later unit still finds its target.
            LinkForeignKeys(view);
            foreach (var tool in _tools)
            {
                var statisticsProvider = tool as StatisticsProvider;
                // A timeout set on the tool itself takes precedence. The copied value stays on the
                // tool for later runs.
                if (statisticsProvider != null && !statisticsProvider.CommandTimeout.HasValue)
                {
                    statisticsProvider.CommandTimeout = CommandTimeout;
                }

                tool.Run(view);
            }

            return view;
        }

        /// <summary>
        /// Points each foreign key at the key of its referenced table that has its referenced
        /// columns, when that table is in the view.
        /// </summary>
        internal static void LinkForeignKeys(RelationalDataSourceView view)
        {
            foreach (var foreignKey in view.Tables.SelectMany(x => x.ForeignKeyConstraints))
            {
                var target = view.Tables.FirstOrDefault(x => x.DbTableName == foreignKey.ReferencedTable.TableName
                    && TableDescription.SameSchema(x.DbSchemaName, foreignKey.ReferencedTable.SchemaName));
                // The key must list the referenced column names in the same order. For example, a
                // foreign key referencing (A, B) does not link to a key on (B, A). A missing
                // target table or key sets null, which clears any earlier link.
                foreignKey.UniqueConstraint = target == null
                    ? null
                    : target.UniqueConstraints.FirstOrDefault(x => x.Columns.Select(c => c.Name).SequenceEqual(foreignKey.ReferencedColumns));
            }
        }

        private static TableDescription CreateDescription(string dataSource, bool isView, string name, string schema)
        {
            // Descriptions start with an empty description text.
            return isView
                ? new ViewDescription(dataSource, name, schema, string.Empty)
                : new TableDescription(dataSource, name, schema, string.Empty);
        }

        private static RelationalDataSourceView CheckView(DataSourceView dataSourceView)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException("dataSourceView");
            }

            // Both public entry points that take a view require the relational kind, since units
            // and linking work on its Tables and Relations.
            var view = dataSourceView as RelationalDataSourceView;
            if (view == null)
            {
                throw new NotSupportedException(string.Format("The data source view of type {0} is not supported.", dataSourceView.GetType()));
            }

            return view;
        }
    }
}
