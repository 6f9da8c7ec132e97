/*
 * Extension methods that prepare a page report definition before it runs on the server. They read
 * the report culture and per-parameter custom properties, point semantic-provider data sources at
 * a model id and version, and add code class instances the report's expressions can call. A
 * ReportSite is attached to the report on first need and kept there. It hands out instance
 * factories for the registered code classes and the data source connection context. The select-all
 * optimization walks parameter dependencies through valid-values datasets and rewrites matching
 * query parameter values to '=Code.SelectAll'.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using GrapeCity.QuaveRen.Expressions.Remote;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GrapeCity.QuaveRen.PageReportModel;
using Parameter = QuaveRen.Server.Documents.ReportParameter;
using GrapeCity.QuaveRen.Document;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using System.Globalization;
using System.Management.Instrumentation;
using SD = GrapeCity.QuaveRen.PageReportModel;
using ReportDefinition = GrapeCity.QuaveRen.PageReport;
using SR = QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal static class ReportExtension
    {
        /// <summary>
        /// Marks a data source as semantic. It is compared exactly and case-sensitively wherever
        /// data providers are checked.
        /// </summary>
        private const string SemanticDataProviderName = "SemanticDP";

        /// <summary>
        /// Keys of the semantic connect string. UpdateSemanticDataSourceConnection writes them as
        /// 'Initial Catalog=&lt;id&gt;; Version=&lt;n&gt;', and ParseConnectionString reads them
        /// back ignoring case.
        /// </summary>
        private const string InitialCatalogProperty = "Initial Catalog";
        private const string VersionProperty = "Version";

        /// <summary>
        /// Matches an expression that refers to a report parameter as Parameters!Name (captured in
        /// 'name') or as Parameters.Item("Name") (captured in 'name2'). The pattern is not
        /// anchored, so it also matches inside a longer expression; for example,
        /// '=Parameters!Region.Value' gives name 'Region', because the capture stops at the dot.
        /// </summary>
        internal const string RegexParameterPattern = @"\s*Parameters\s*((!\s*(?<name>[a-zA-Z_]\w*))|(\s*\.\s*Item\s*\(\s*""(?<name2>[^""]+)""\s*\)))";

        public static CultureInfo GetReportCulture(this ReportDefinition report)
        {
            try
            {
                // Only a constant, non-empty language that is not an empty string literal is used.
                // Any exception, such as an unknown culture name, is traced, and the current
                // thread culture is returned instead.
                var language = report.Report.Language;
                if (language != null && language.IsConstant && !string.IsNullOrEmpty(language.Expression) &&
                    language.Expression != "=\"\"" && language.Expression != "\"\"")
                    return new CultureInfo(language.ToString());
            }
            catch (Exception ex)
            {
                DiagContext.Runner.TraceError($"Unable to evaluate report culture: {ex.Message}");
            }
            return CultureInfo.CurrentCulture;
        }

        public static DateDomain GetPararameterDateDomain(this ReportDefinition report, string name)
        {
            // Looks the parameter up by exact, case-sensitive name. An unknown name yields null,
            // which the other overload turns into Normal.
            var parameter = report.Report.ReportParameters.Cast<SD.ReportParameter>().FirstOrDefault(x => x.Name == name);
            return GetPararameterDateDomain(report, parameter);
        }

        public static DateDomain GetPararameterDateDomain(this ReportDefinition report, SD.ReportParameter parameter)
        {
            if (parameter != null && parameter.DataType == ReportParameterDataType.DateTime)
            {
                var name = parameter.Name;
                var key = name + "Domain";
                var prop = report.Report.CustomProperties[key];
                if (prop != null && prop.Value != null && prop.Value.IsConstant)
                {
                    var value = prop.Value.ToString();
                    try
                    {
                        // Enum.Parse throws on a name that is not in DateDomain. The exception is
                        // traced and control falls through to the DateOnly check, so a bad value
                        // is not fatal.
                        return (DateDomain)Enum.Parse(typeof(DateDomain), value);
                    }
                    catch (Exception)
                    {
                        DiagContext.Runner.TraceError($"Invalid DateDomain enum value '{value}' for report parameter '{name}'.");
                    }
                }
                if (parameter.DateOnly)
                    return DateDomain.Date;
            }
            return DateDomain.Normal;
        }

        public static bool IsSelectAllEnabled(this ReportDefinition report, SD.ReportParameter parameter)
        {
            // Only multi-value parameters can have select-all enabled.
            if (parameter == null || !parameter.MultiValue)
                return false;

            var name = parameter.Name;
            var key = name + "SelectAllEnabled";
            var prop = report.Report.CustomProperties[key];
            if (prop != null && prop.Value != null && prop.Value.IsConstant)
            {
                var value = prop.Value.ToString();
                try
                {
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    DiagContext.Runner.TraceError($"Invalid SelectAllEnabled value '{value}' for report parameter '{name}'.");
                }
            }
            return false;
        }

        public static void UpdateSemanticDataSourceConnection(this ReportDefinition report,
                                                              string modelId, int? modelVersion)
        {
            // Without both an id and a version, no data source is touched.
            if (string.IsNullOrEmpty(modelId) || modelVersion == null)
            {
                return;
            }

            // Every semantic data source gets its connect string replaced; for example, id 'sales'
            // with version 3 gives 'Initial Catalog=sales; Version=3'.
            foreach (var dataSource in from SD.DataSource dataSource
                                       in report.Report.DataSources
                                       where dataSource.ConnectionProperties.DataProvider == SemanticDataProviderName
                                       select dataSource)
            {
                var sb = new StringBuilder();
                sb.Append(InitialCatalogProperty);
                sb.Append("=");
                sb.Append(modelId);
                sb.Append("; ");
                sb.Append(VersionProperty);
                sb.Append("=");
                sb.Append(modelVersion.ToString());
                dataSource.ConnectionProperties.ConnectString = (ExpressionInfo)sb.ToString();
            }
        }

        //========================================================================
        // For SemanticDataProvider
        //========================================================================

        public static void ResolveSemanticModelId(this ReportDefinition report,
                                                  out string modelId, out int? modelVersion)
        {
            // Only the first semantic data source is read. When there is none, both outputs are
            // null; when its connect string lacks either key, ParseConnectionString throws
            // instead.
            var dataSource = report.Report.DataSources.Cast<SD.DataSource>().FirstOrDefault(
                x => x.ConnectionProperties.DataProvider == SemanticDataProviderName);
            if (dataSource == null)
            {
                modelId = null;
                modelVersion = null;
                return;
            }

            ParseConnectionString((string)dataSource.ConnectionProperties.ConnectString, out modelId, out var parsedModelVersion);
            modelVersion = parsedModelVersion;
        }

        private static void ParseConnectionString(string connectionString,
                                                  out string modelId, out int modelVersion)
        {
            // Entries are split on ';' and then each on '='. Only entries that split into exactly
            // two parts count, so a value that itself contains '=' is ignored. When a key repeats,
            // the later value wins.
            var properties = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            var initialCatalog = string.Empty;
            var version = string.Empty;

            foreach (var parts in from string property in properties
                                  select property.Trim().Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries)
                                      into parts where parts.Length == 2 select parts)
            {
                var prop = parts[0].Trim();
                var value = parts[1].Trim();
                if (string.Compare(prop, InitialCatalogProperty,
                                   StringComparison.OrdinalIgnoreCase) == 0)
                {
                    initialCatalog = value;
                }
                else if (string.Compare(prop, VersionProperty,
                                        StringComparison.OrdinalIgnoreCase) == 0)
                {
                    version = value;
                }
            }
            // Both keys must be present with non-empty values. int.Parse then throws on a
            // non-numeric version such as 'Version=x'.
            if (string.IsNullOrEmpty(initialCatalog) || string.IsNullOrEmpty(version))
            {
                throw new ArgumentException("The input string was not in correct format.",
                                            nameof(connectionString));
            }
            modelId = initialCatalog;
            modelVersion = int.Parse(version);
        }

        public static void CreateDataSourceContext(this ReportDefinition report, QuaveRen.DataModel.SemanticModeling.Extensibility.IUserContext userContext, QuaveRen.DataModel.SemanticModeling.Extensibility.ICommandProcessingObserver commandObserver, string authToken)
        {
            // The context always carries the auth token; the user context and command observer are
            // added only when given.
            var context = new DataSourceConnectionContext( authToken );

            if (userContext != null)
            {
                // TService is inferred from the declared argument type. The service is therefore
                // stored under that interface and found again through Get of the same interface.
                context.Add(userContext);
            }

            if (commandObserver != null)
            {
                context.Add(commandObserver);
            }

            // A missing site, or a site of another type, is replaced by a new ReportSite. Any site
            // set earlier by a non-ReportSite path is lost.
            if (!(report.Site is ReportSite site))
                report.Site = site = new ReportSite(report);

            site.SetDataSourceConnectionContext(context);
        }

        public static void UpdateParametersOnSelectAll(this ReportDefinition reportDefinition, List<Parameter> taskParameters, bool skipValidation)
        {
            // Only parameters that pass ShouldOptimizeSelectAll are changed. When none qualify,
            // the report definition is left as it was.
            var applicableParameters = reportDefinition.Report.ReportParameters
                                                       .Cast<SD.ReportParameter>()
                                                       .Where(x => ShouldOptimizeSelectAll( x, taskParameters, reportDefinition.Report ))
                                                       .ToList();

            if (applicableParameters.Any())
            {
                // Adds a code class instance named 'SelectAll', which the '=Code.SelectAll' values
                // written below refer to. It is added on every call that finds at least one
                // qualifying parameter.
                reportDefinition.Report.Classes.Add(new CodeClass
                {
                    ClassName = typeof(SelectAll).FullName ,
                    InstanceName = "SelectAll"
                });

                foreach (var reportParameter in applicableParameters)
                {
                    if (skipValidation)
                    {
                        // With validation skipped, the parameter's valid values are detached from
                        // their dataset.
                        reportParameter.ValidValues.DataSetReference = null;
                    }

                    // Every dataset with a non-empty command text is scanned, not only the
                    // valid-values dataset.
                    var relevantDataSets = reportDefinition.Report.DataSets.Cast<SD.DataSet>().Where(dataSet => dataSet.Query != null && !string.IsNullOrEmpty(dataSet.Query.CommandText));
                    foreach (var dataSet in relevantDataSets)
                    {
                        dataSet.Query.QueryParameters.Cast<SD.QueryParameter>()
                               .ForEach(queryParameter =>
                               {
                                   // A query parameter whose expression names this report
                                   // parameter, in either syntax, has its value replaced by
                                   // '=Code.SelectAll'. The name comparison is exact and
                                   // case-sensitive.
                                   var match = Regex.Match(queryParameter.Value.Expression, RegexParameterPattern);
                                   if (match.Success)
                                   {
                                       if (match.Groups["name"].Value == reportParameter.Name ||
                                           match.Groups["name2"].Value == reportParameter.Name)
                                       {
                                           queryParameter.Value = ExpressionInfo.FromString( "=Code.SelectAll" ) ;
                                       }
                                   }
                               });
                    }
                }
            }
        }

        public static void RegisterDataModelContext(this ReportDefinition report, IModelProvider modelProvider)
        {
            // The code class makes the instance available as 'DataModel'. The factory registered
            // below lets the site build the DataModelContext from the given model provider when
            // that type is requested.
            report.Report.Classes.Add(new CodeClass
            {
                ClassName = typeof(DataModelContext).FullName,
                InstanceName = "DataModel"
            });

            var site = report.Site as ReportSite;
            if (site == null)
            {
                site = new ReportSite(report);
                report.Site = site;
            }
            // Factories are keyed by type in a Dictionary. Registering DataModelContext twice on
            // the same site throws ArgumentException.
            site.RegisterInstanceFactory<DataModelContext>(new DataModelContextFactory(modelProvider));
        }

        public static void RegisterUserContext(this ReportDefinition report, UserContext userContext)
        {
            // The same pattern as the data model: the code class instance 'UserContext' is built
            // through the site from the given user context.
            report.Report.Classes.Add(new CodeClass
            {
                ClassName = typeof(ReportUserContext).FullName,
                InstanceName = "UserContext"
            });

            var site = report.Site as ReportSite;
            if (site == null)
            {
                site = new ReportSite(report);
                report.Site = site;
            }
            // Registering ReportUserContext a second time on the same site throws
            // ArgumentException.
            site.RegisterInstanceFactory<ReportUserContext>(new ReportUserContextFactory(userContext));
        }

        //========================================================================
        // Dynamic Date
        //========================================================================

        public static void RegisterDynamicDateContext(this ReportDefinition report)
        {
            // Only the code class is added here. Unlike the two methods above, no instance factory
            // is registered, and no site is created.
            report.Report.Classes.Add(new CodeClass
            {
                ClassName = typeof(DynamicDateContext).FullName,
                InstanceName = "DynamicDateContext"
            });
        }

        public static bool Match(this Parameter taskParameter, IReportParameter reportParameter)
        {
            // Names are compared with the invariant culture, ignoring case. A null report
            // parameter never matches.
            return reportParameter != null && MatchParameterNames(taskParameter.Name, reportParameter.Name);
        }

        public static bool Match(this Parameter taskParameter, GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter objModelParameter)
        {
            return objModelParameter != null && MatchParameterNames(taskParameter.Name, objModelParameter.Name);
        }

        private static bool MatchParameterNames(string taskParameterName, string reportParameterName)
        {
            return string.Compare(taskParameterName, reportParameterName, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        internal static bool ShouldOptimizeSelectAll(SD.ReportParameter parameter, IList<Parameter> taskParameters, SD.Report report)
        {
            // A parameter qualifies only if all of these hold: its valid values come from a named
            // dataset, the task supplies it with DataSource domain, and that dataset uses a
            // semantic data source. Every parameter that dataset depends on must also qualify; for
            // example, City whose values query uses Parameters!Country qualifies only if Country
            // does.
            if (parameter.ValidValues == null || parameter.ValidValues.DataSetReference == null || string.IsNullOrEmpty(parameter.ValidValues.DataSetReference.DataSetName))
                return false;

            // Task parameters are found by invariant case-insensitive name, unlike the exact-name
            // lookups against the report itself.
            var taskParameter = taskParameters.FirstOrDefault(tp => string.Compare(tp.Name, parameter.Name, StringComparison.InvariantCultureIgnoreCase) == 0);
            if (taskParameter == null || taskParameter.Domain != ReportParameterDomain.DataSource)
                return false;

            if (!IsUsingSemanticDataSource(parameter, report))
                return false;

            return GetRelatedParameters(parameter, report).All(rp => ShouldOptimizeSelectAll(rp, taskParameters, report));
        }

        private static bool IsUsingSemanticDataSource(this SD.ReportParameter parameter, SD.Report report)
        {
            // Follows parameter, then valid-values dataset, then query data source, all by exact
            // name. Any missing link gives false. Callers must have checked that ValidValues and
            // DataSetReference are non-null.
            var relatedDataSet = report.DataSets.Cast<SD.DataSet>().FirstOrDefault(d => d.Name == parameter.ValidValues.DataSetReference.DataSetName);
            if (relatedDataSet == null || relatedDataSet.Query == null)
                return false;

            var dataSource = report.DataSources.Cast<SD.DataSource>().FirstOrDefault(d => d.Name == relatedDataSet.Query.DataSourceName);
            if (dataSource == null || dataSource.ConnectionProperties == null)
                return false;

            return dataSource.ConnectionProperties.DataProvider == SemanticDataProviderName;
        }

        /// <summary>
        /// Collects, transitively, the report parameters that the valid-values dataset's query
        /// parameters point to. Related parameters are found by the name captured from the
        /// expression, not by the query parameter name. The list can hold duplicates.
        /// </summary>
        private static IEnumerable<SD.ReportParameter> GetRelatedParameters(SD.ReportParameter parameter, SD.Report report)
        {
            var toReturn = new List<SD.ReportParameter>();
            if (parameter.ValidValues == null || parameter.ValidValues.DataSetReference == null)
                return toReturn;
            var relatedDataSet = report.DataSets.Cast<SD.DataSet>().FirstOrDefault(d => d.Name == parameter.ValidValues.DataSetReference.DataSetName);
            if (relatedDataSet == null || relatedDataSet.Query == null)
                return toReturn;

            // Maps each query parameter to the report parameter name its expression refers to.
            // Expressions that do not match the pattern are dropped, and the parameter's reference
            // to itself is skipped.
            var applicableQueryParameters = relatedDataSet.Query.QueryParameters.Cast<SD.QueryParameter>()
                                                          .Select(p => Regex.Match(p.Value.Expression, RegexParameterPattern))
                                                          .Where(m => m.Success)
                                                          .Select(m => m.Groups["name"].Success ? m.Groups["name"].Value : m.Groups["name2"].Value)
                                                          .Where(name => name != parameter.Name);

            foreach (var name in applicableQueryParameters)
            {
                // Names that match no report parameter are ignored. Each matched parameter is
                // followed in the list by its own dependencies, found recursively.
                var match = report.ReportParameters.Cast<SD.ReportParameter>().FirstOrDefault(p => p.Name == name);
                if (match != null)
                {
                    toReturn.Add(match);
                    toReturn.AddRange(GetRelatedParameters(match, report));
                }
            }
            return toReturn;
        }

        //========================================================================
        // Implementation
        //========================================================================

        private sealed class ReportSite : ISite, IServiceProvider, IInstanceFactory
        {
            /// <summary>
            /// The site is attached to the report. It returns itself for IInstanceFactory and the
            /// stored context for IDataSourceConnectionContext, and null for any other service
            /// type.
            /// </summary>
            private readonly ReportDefinition _reportDefinition;
            /// <summary>
            /// Holds one factory per type. CreateInstance returns null for a type with no
            /// registered factory.
            /// </summary>
            private readonly Dictionary<Type, IInstanceFactory> _instanceFactories = new Dictionary<Type, IInstanceFactory>();
            /// <summary>
            /// Stays null until SetDataSourceConnectionContext runs. Until CreateDataSourceContext
            /// is called, GetService returns null for the context.
            /// </summary>
            private IDataSourceConnectionContext _dataSourceConnectionContext;

            public ReportSite(ReportDefinition reportDefinition)
            {
                _reportDefinition = reportDefinition;
            }

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IInstanceFactory))
                {
                    return this;
                }
                if (serviceType == typeof(IDataSourceConnectionContext))
                {
                    return _dataSourceConnectionContext;
                }
                return null;
            }

            public IComponent Component => _reportDefinition;
            /// <summary>
            /// The site reports no container and is never in design mode.
            /// </summary>
            public IContainer Container => null;
            public bool DesignMode => false;
            public string Name { get; set; }

            public void RegisterInstanceFactory<T>(IInstanceFactory instanceFactory) where T : class
            {
                if (instanceFactory == null)
                {
                    throw new ArgumentNullException("instanceFactory");
                }
                _instanceFactories.Add(typeof(T), instanceFactory);
            }

            public object CreateInstance(Type type)
            {
                return _instanceFactories.ContainsKey(type) ?
                    _instanceFactories[type].CreateInstance(type) :
                    null;
            }

            public void SetDataSourceConnectionContext(IDataSourceConnectionContext context)
            {
                _dataSourceConnectionContext = context;
            }
        }

        /// <summary>
        /// Holds the auth token and services keyed by the type they were added under. Get builds a
        /// REST storage client or a semantic model resolver fresh on each call, before it looks at
        /// added services. Any other type comes from the dictionary, or null when none was added.
        /// </summary>
        internal sealed class DataSourceConnectionContext : IDataSourceConnectionContext , 
            QuaveRen.DataModel.SemanticModeling.Extensibility.IServiceProvider
        {
            private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
            private readonly string _authToken;

            public DataSourceConnectionContext( string authToken)
            {
                _authToken = authToken;
            }

            public void Add<TService>(TService service) where TService : class
            {
                if (service == null)
                {
                    throw new ArgumentNullException("service");
                }
                // Adding a second service under the same type throws ArgumentException.
                _services.Add(typeof(TService), service);
            }

            public T Get<T>() where T : class
            {
                if (typeof(T) == typeof(IRestStorageClient))
                {
                    // The cast goes through object so that the concrete client can be returned as
                    // the generic T once T is known to be IRestStorageClient.
                    return (T)(object)Storage.CreateRestClient(_authToken);
                }
                else if (typeof(T) == typeof(QuaveRen.DataModel.SemanticProvider.Extensibility.ISemanticModelResolver))
                {
                    // The resolver receives this context, so it can obtain the storage client and
                    // the added services through Get.
                    return (T)(object)QuaveRen.Server.ModelDataProvider.SemanticModelResolverCreator.CreateSemanticModelResolver(this);
                }

                return _services.TryGetValue(typeof(T), out var result) ? (T)result : null;
            }
        }
    }
}
