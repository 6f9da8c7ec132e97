using System;
using System.Collections.Generic;
using System.Linq;


using QuaveRen.Server.Serialization;

using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;

using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;

using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Servicing
{
    internal class GeneratorFactory
        : IGeneratorFactory
    {
        /// <summary>
        /// Indicates that the data provider is unknown.
        /// </summary>
        public const string UnknownProvider = @"Unknown";

        /// <summary>
        /// Resolves the view provider by the specified data source.
        /// </summary>
        /// <param name="dataSource">The data source instance of type <see cref="DataModel.SemanticModeling.Definition.DataSource"/> to get the provider for.</param>
        /// <returns>An instance of type <see cref="IDataSourceViewProvider"/> that matches the specified data source.</returns>
        private static IDataSourceViewProvider ResolveProvider(DataModel.SemanticModeling.Definition.DataSource dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException(@"dataSource");
            }

            // Only relational data sources are supported; any other subclass fails here before a
            // generator or binding factory is built.
            if (!(dataSource is RelationalDataSource))
            {
                throw new NotSupportedException(
                    string.Format(@"The specified data source of type {0} is not supported.", dataSource.GetType()));
            }

            return new RelationalDataSourceViewProvider();
        }

        /// <summary>
        /// Parses the connection string and detects the provider.
        /// </summary>
        /// <param name="connectionString">The string value to be parsed.</param>
        /// <param name="settings">A dictionary of connection string value pairs.</param>
        /// <returns>The provider.</returns>
        public static string ResolveProvider(string connectionString, out IDictionary<string, string> settings)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException(@"connectionString");
            }

            settings = ConnectionStringUtils.Parse(connectionString);

            string provider;
            // The key lookup uses the comparer of the dictionary that ConnectionStringUtils.Parse
            // builds, so whether "Provider" also matches depends on that parser.
            if (!settings.TryGetValue(@"provider", out provider))
            {
                provider = UnknownProvider;
            }

            return provider;
        }

        /// <summary>
        /// Creates a data source of type <see cref="DataModel.RelationalProvider.Data.RelationalDataSource"/> and the specified settings.
        /// </summary>
        /// <param name="name">The name of the created data source.</param>
        /// <param name="connectionString">A string that contains connection information.</param>
        /// <returns>An instance of type <see cref="DataModel.RelationalProvider.Data.RelationalDataSource"/>.</returns>
        /// <exception cref="InvalidOperationException">The provider not specified in the connection string.</exception>
        public static RelationalDataSource CreateDataSource(string name, string connectionString)
        {
            IDictionary<string, string> settings;
            string provider = ResolveProvider(connectionString, out settings);

            // ResolveProvider gives back UnknownProvider when the "provider" key is absent, so a
            // connection string without that key fails here instead of producing a data source
            // with no provider.
            if (string.Compare(provider, UnknownProvider, StringComparison.InvariantCulture) == 0)
            {
                throw new InvalidOperationException(@"The provider not specified in the connection string.");
            }

            return new RelationalDataSource(name, provider, connectionString);
        }

        /// <summary>
        /// Creates an generator for the specified data source.
        /// </summary>
        /// <param name="dataSource">The data source of type <see cref="DataModel.SemanticModeling.Definition.DataSource"/> to create a generator for.</param>
        /// <param name="timeout">The time in seconds to wait for the command to execute.</param>
        /// <returns>An instance of type <see cref="IDataSourceViewGenerator"/> that matches the specified data source.</returns>
        private static IDataSourceViewGenerator CreateGenerator(DataModel.SemanticModeling.Definition.DataSource dataSource,
            int? timeout)
        {
            var provider = ResolveProvider(dataSource);

            var generator = provider.CreateDataSourceViewGenerator(dataSource.Provider);
            generator.CommandTimeout = timeout;
            return generator;
        }

        /// <summary>
        /// Creates generator of type <see cref="IDataSourceViewGenerator"/> to scan data source for relations, tables and columns only.
        /// </summary>
        /// <param name="dataSource">The data source of type <see cref="DataModel.SemanticModeling.Definition.DataSource"/> to create a generator for.</param>
        /// <param name="timeout">The time in seconds to wait for the command to execute.</param>
        /// <returns>An instance of type <see cref="IDataSourceViewGenerator"/> that matches the specified data source.</returns>
        public static IDataSourceViewGenerator CreateDataSourceViewEstimationGenerator(DataModel.SemanticModeling.Definition.DataSource dataSource, int? timeout)
        {
            var generator = CreateGenerator(dataSource, timeout);
            foreach (var tool in GetDsvEstimationTools())
            {
                generator.Tools.Add(tool);
            }
            return generator;
        }

        /// <summary>
        /// Creates a generator for the specified data source.
        /// </summary>
        /// <param name="dataSource">The data source of type <see cref="DataModel.SemanticModeling.Definition.DataSource"/> to create a generator for.</param>
        /// <param name="timeout">The time in seconds to wait for the command to execute.</param>
        /// <returns>An instance of type <see cref="IDataSourceViewGenerator"/> that matches the specified data source.</returns>
        public IDataSourceViewGenerator CreateDataSourceViewGenerator(DataModel.SemanticModeling.Definition.DataSource dataSource, int? timeout)
        {
            var generator = CreateGenerator(dataSource, timeout);
            foreach (var tool in GetDsvGenerationTools())
            {
                generator.Tools.Add(tool);
            }
            return generator;
        }

        /// <summary>
        /// Creates a generator for the specified data source.
        /// </summary>
        /// <param name="dataSource">The data source of type <see cref="DataModel.SemanticModeling.Definition.DataSource"/> to create a generator for.</param>
        /// <param name="timeout">The time in seconds to wait for the command to execute.</param>
        /// <param name="units">A group of existing structures to be updated by the generator, which overrides
        /// any values provided by tools.</param>
        /// <returns>An instance of type <see cref="IDataSourceViewGenerator"/> that matches the specified data source.</returns>
        public IDataSourceViewGenerator CreateDataSourceViewGenerator(DataModel.SemanticModeling.Definition.DataSource dataSource, int? timeout, IEnumerable<IDataSourceViewUnitDescription> units)
        {
            // An empty sequence is accepted and leaves the statistics tools without table names,
            // but null is rejected here, before any generator is built.
            if (units == null)
            {
                throw new ArgumentNullException(@"units");
            }

            var generator = CreateGenerator(dataSource, timeout);
            // The table names are collected once, before the loop, and the same set is reused for
            // each statistics tool.
            var knownTableNames = StripTableNames(units);

            // Every statistics tool gets the names of the existing tables, so regeneration is
            // limited to those tables rather than the whole data source.
            foreach (var tool in GetDsvRegenerationTools())
            {
                var dataSourceViewTool = tool as StatisticsProvider;
                if (dataSourceViewTool != null)
                {
                    knownTableNames.ForEach(x => dataSourceViewTool.Tables.Add(x));
                }

                generator.Tools.Add(tool);
            }

            return generator;
        }
        
        /// <summary>
        /// Estimation only gathers table statistics, which keeps the scan cheaper than a full
        /// generation.
        /// </summary>
        private static IEnumerable<IDataSourceViewGeneratorTool> GetDsvEstimationTools()
        {
            return new IDataSourceViewGeneratorTool[]{
                new TableStatisticsProvider(),
            };
        }

        /// <summary>
        /// Full generation also discovers relations; the regeneration list below leaves out
        /// RelationFinder.
        /// </summary>
        private static IEnumerable<IDataSourceViewGeneratorTool> GetDsvGenerationTools()
        {
            return new IDataSourceViewGeneratorTool[]{
                new RelationFinder(),
                new TableStatisticsProvider(),
                new ColumnUniquenessStatisticsProvider(),
                new ColumnWidthStatisticsProvider(),
                new ColumnScaleStatisticsProvider(),
            };
        }

        private static IEnumerable<IDataSourceViewGeneratorTool> GetDsvRegenerationTools()
        {
            return new IDataSourceViewGeneratorTool[]{
                new TableStatisticsProvider(),
                new ColumnUniquenessStatisticsProvider(),
                new ColumnWidthStatisticsProvider(),
                new ColumnScaleStatisticsProvider(),
            };
        }

        private static IEnumerable<DbTableName> StripTableNames(IEnumerable<IDataSourceViewUnitDescription> units)
        {
            var dbTableNames = new HashSet<DbTableName>();

            foreach (var dataSourceViewUnitDescription in units)
            {
                if (dataSourceViewUnitDescription is TableDescription)
                {
                    dbTableNames.Add(new DbTableName(((TableDescription)dataSourceViewUnitDescription).TableName));
                }
                else if (dataSourceViewUnitDescription is RelationDescription)
                {
                    Func<Column, DbTableName> selector = x => new DbTableName(x.Table.DbSchemaName, x.Table.DbTableName);

                    var relationDescription = (RelationDescription)dataSourceViewUnitDescription;
                    relationDescription.SourceColumns.ForEach(x => dbTableNames.Add(selector(x)));
                    relationDescription.TargetColumns.ForEach(x => dbTableNames.Add(selector(x)));
                }
                else if (dataSourceViewUnitDescription is ColumnDescription)
                {
                    var columnDescription = (ColumnDescription)dataSourceViewUnitDescription;
                    dbTableNames.Add(new DbTableName(columnDescription.Table.DbSchemaName, columnDescription.Table.DbTableName));
                }
                else if (dataSourceViewUnitDescription is ProcedureDescription)
                {
                    var procedureDescription = (ProcedureDescription)dataSourceViewUnitDescription;
                    dbTableNames.Add(new DbTableName(procedureDescription.SchemaName, procedureDescription.TableName));
                }
            }

            return dbTableNames;
        }

        public IBindingFactory CreateBindingFactory(DataModel.SemanticModeling.Definition.DataSourceView dsv)
        {
            if (dsv == null)
            {
                throw new ArgumentNullException(@"dsv");
            }

            // Only the first data source of the view is used. A view with no data sources passes
            // null on, and ResolveProvider then throws ArgumentNullException.
            var dataSource = dsv.DataSources.FirstOrDefault();
            return ResolveProvider(dataSource);
        }

        private static ISemanticModelGenerator CreateGenerator(DataModel.SemanticModeling.Definition.DataSourceView dataSourceView)
        {
            if (dataSourceView == null)
            {
                throw new ArgumentNullException(@"dataSourceView");
            }

            IDataSourceViewProvider provider;
            if (dataSourceView is RelationalDataSourceView)
            {
                provider = new RelationalDataSourceViewProvider();
            }
            else
            {
                throw new NotSupportedException(
                    string.Format(@"The specified data source view of type {0} is not supported.", dataSourceView.GetType()));
            }

            return provider.CreateSemanticModelGenerator();
        }

        public ISemanticModelGenerator CreateSemanticModelRegenerator(DataModel.SemanticModeling.Definition.DataSourceView dataSourceView)
        {
            var generator = CreateGenerator(dataSourceView);
            foreach (var tool in GetSemanticRegenerationTools())
            {
                generator.Tools.Add(tool);
            }
            return generator;
        }

        public ISemanticModelGenerator CreateSemanticModelGenerator(DataModel.SemanticModeling.Definition.DataSourceView dataSourceView, GeneratorScope scope)
        {
            var generator = CreateGenerator(dataSourceView);
            var tools = new List<ISemanticModelGeneratorTool>();
            switch (scope)
            {
                case GeneratorScope.Attribute:
                    tools.AddRange(AttributeScopeTools);
                    break;
                case GeneratorScope.Role:
                    tools.AddRange(RoleScopeTools);
                    break;
                case GeneratorScope.Entity:
                    tools.AddRange(EntityScopeTools);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(@"scope");
            }
            // Clear removes any tools the provider added itself, so the generator runs only the
            // tools picked for the scope.
            generator.Tools.Clear();
            foreach (var tool in tools)
            {
                generator.Tools.Add(tool);
            }
            return generator;
        }

        /// <summary>
        /// Regeneration only refreshes variations and attribute names on an existing model.
        /// </summary>
        private static IEnumerable<ISemanticModelGeneratorTool> GetSemanticRegenerationTools()
        {
            return new ISemanticModelGeneratorTool[]
                       {
                           new VariationGenerator(),
                           new AttributeNameProvider()
                       };
        }

        /// <summary>
        /// A subset of the entity tool list, so attribute scope runs the same tools in the same
        /// order, minus every tool that is not an AttributeTool.
        /// </summary>
        private static IEnumerable<ISemanticModelGeneratorTool> AttributeScopeTools
        {
            get
            {
                return EntityScopeTools.OfType<AttributeTool>().Cast<ISemanticModelGeneratorTool>();
            }
        }

        /// <summary>
        /// Keeps only the RoleTool instances from the entity list, in their original order.
        /// </summary>
        private static IEnumerable<ISemanticModelGeneratorTool> RoleScopeTools
        {
            get
            {
                return EntityScopeTools.OfType<RoleTool>().Cast<ISemanticModelGeneratorTool>();
            }
        }

        /// <summary>
        /// The order below is the order in which the tools are added and run. Statistics and
        /// attributes come before roles, aggregates and lookups, and the naming providers come
        /// last.
        /// </summary>
        private static IEnumerable<ISemanticModelGeneratorTool> EntityScopeTools
        {
            get
            {
              // Each read builds new tool instances, so generators never share tool state.
              return new ISemanticModelGeneratorTool[]
                         { 
                             new EntityStatisticsAnalyzer(),

                             new AttributeGenerator(),
                             
                             new HiddenAttributeGenerator(),
                             
                             new AttributeUniquenessAnalyzer(),
                             
                             new VariationGenerator(),

                             new ExtendedFormatProvider(),

                             new RoleGenerator(),
                             
                             new EntityAggregateGenerator(),
                             
                             new LookupFinder(),
                             new IdentifyingAttributeBuilder(),
                             new DefaultDetailAttributeBuilder(),

                             new EntityNameProvider(),
                             new RoleNameProvider(),
                             new AttributeNameProvider()
                         };
            }
        }
    }
}
