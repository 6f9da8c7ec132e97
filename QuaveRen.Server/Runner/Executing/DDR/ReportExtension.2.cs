/*
 * Extension methods that prepare a PageReport definition for execution on the server. A private
 * ReportSite is attached as the report's Site and answers two things through GetService: itself,
 * as an instance factory for the code classes that the Register methods add, and the per-run
 * DataSourceConnectionContext set by CreateDataSourceContext. Semantic data sources are found by
 * their provider name. Their connection string is written and read in the form Initial
 * Catalog=<id>; Version=<n>. UpdateParametersOnSelectAll points the query parameters of qualifying
 * parameters at a SelectAll code instance, and uses RegexParameterPattern to find which report
 * parameter an expression refers to.
 */
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.ModelDataProvider;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using GrapeCity.QuaveRen.Expressions.Remote;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticProvider.Extensibility;
using QuaveRen.Server.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal static class ReportExtension
    {
        #region Nested type: ReportSite

        /// <summary>
        /// Site attached to the report so code classes and data providers can reach per-run
        /// services. It is created on first need by the methods below and reused when already
        /// present, so factories and the context build up on one instance.
        /// </summary>
        private sealed class ReportSite : ISite, IInstanceFactory
        {
            private readonly PageReport _reportDefinition;
            /// <summary>
            /// Keyed by the exact type given to RegisterInstanceFactory. A second registration for
            /// the same type throws, because Dictionary.Add rejects duplicate keys.
            /// </summary>
            private readonly Dictionary<Type, IInstanceFactory> _instanceFactories = new Dictionary<Type, IInstanceFactory>();
            /// <summary>
            /// Stays null until CreateDataSourceContext runs, so GetService returns null for
            /// IDataSourceConnectionContext before that.
            /// </summary>
            private IDataSourceConnectionContext _dataSourceConnectionContext;

            public ReportSite(PageReport reportDefinition)
            {
                _reportDefinition = reportDefinition;
            }

            #region IServiceProvider Members

            /// <summary>
            /// Only these two service types are answered; every other request returns null.
            /// </summary>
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

            #endregion

            #region ISite Members

            /// <summary>
            /// The component is the report itself; there is no container and design mode is always
            /// off.
            /// </summary>
            public IComponent Component => _reportDefinition;

            public IContainer Container => null;

            public bool DesignMode => false;

            public string Name { get; set; }
            #endregion

            public void RegisterInstanceFactory<T>(IInstanceFactory instanceFactory)
                where T : class
            {
                if (instanceFactory == null)
                {
                    throw new ArgumentNullException("instanceFactory");
                }
                _instanceFactories.Add(typeof(T), instanceFactory);
            }

            /// <summary>
            /// Lookup is by exact type, not assignability, so a request for a base or derived type
            /// returns null. The matching factory is asked to build the instance on each call.
            /// </summary>
            public object CreateInstance(Type type)
            {
                if (_instanceFactories.ContainsKey(type))
                {
                    var instanceFactory = _instanceFactories[type];
                    return instanceFactory.CreateInstance(type);
                }
                return null;
            }

            public void SetDataSourceConnectionContext(IDataSourceConnectionContext context)
            {
                _dataSourceConnectionContext = context;
            }
        }

        #endregion
        /// <summary>
        /// Per-run service bag handed to data providers. Services are stored under the generic type
        /// argument of Add, so CreateDataSourceContext's Add(userContext) is found by
        /// Get&lt;IUserContext&gt;, not by the object's runtime class.
        /// </summary>
        internal sealed class DataSourceConnectionContext : IDataSourceConnectionContext, QuaveRen.DataModel.SemanticModeling.Extensibility.IServiceProvider
        {
            private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
            /// <summary>
            /// Kept only to create storage clients on demand in Get.
            /// </summary>
            private readonly string _authToken;

            public DataSourceConnectionContext(string authToken)
            {
                _authToken = authToken;
            }

            public void Add<TService>(TService service)
                where TService : class
            {
                if (service == null) throw new ArgumentNullException(nameof(service));

                // Dictionary.Add throws if a service of the same type was already added.
                _services.Add(typeof(TService), service);
            }

            public T Get<T>() where T : class
            {
                // These two types are built fresh on every call, from the token and from this
                // context, and are never read from the dictionary, so anything added under them is
                // ignored.
                if (typeof(T) == typeof(IRestStorageClient))
                {
                    return (T)(object)Storage.CreateRestClient(_authToken);
                }

                if (typeof(T) == typeof(ISemanticModelResolver))
                {
                    return (T)(object)SemanticModelResolverCreator.CreateSemanticModelResolver(this);
                }
                object service;

                if (_services.TryGetValue(typeof(T), out service))
                {
                    return (T)service;
                }

                return null;
            }
        }
        private const string SemanticDataProviderName = "SemanticDP";
        private const string InitialCatalogProperty = "Initial Catalog";
        private const string VersionProperty = "Version";

        /// <summary>
        /// Finds a parameter reference inside an expression in either of two forms.
        /// Parameters!Region.Value captures Region in group name, and Parameters.Item("Region")
        /// captures Region in group name2. The match is unanchored, so callers see only the first
        /// reference in an expression.
        /// </summary>
        internal const string RegexParameterPattern =
            @"\s*Parameters\s*((!\s*(?<name>[a-zA-Z_]\w*))|" +
            @"(\s*\.\s*Item\s*\(\s*""(?<name2>[^""]+)""\s*\)))";

        /// <summary>
        /// Only a constant, non-empty Language is used; a computed expression, a blank value or an
        /// empty quoted string falls back to the current culture. An unknown culture name makes the
        /// CultureInfo constructor throw, which is traced and also falls back.
        /// </summary>
        public static CultureInfo GetReportCulture(this PageReport report)
        {
            try
            {
                ExpressionInfo language = report.Report.Language;

                if (language != null &&
                    language.IsConstant &&
                    !string.IsNullOrEmpty(language.Expression) &&
                    language.Expression != "=\"\"" &&
                    language.Expression != "\"\"")
                {
                    return new CultureInfo(language.ToString());
                }
            }
            catch (Exception e)
            {
                DiagContext.Runner.TraceError("Unable to evaluate report culture: " + e.Message);
            }

            return CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Looks up the parameter by exact, case-sensitive name. If none is found, the overload
        /// below receives null and returns DateDomain.DateTime.
        /// </summary>
        public static DateDomain GetPararameterDateDomain(this PageReport report, string name)
        {
            ReportParameter parameter =
                report.Report.ReportParameters.Cast<ReportParameter>().FirstOrDefault(x => x.Name == name);

            return GetPararameterDateDomain(report, parameter);
        }

        /// <summary>
        /// Only DateTime parameters are examined. For a parameter StartDate, a constant report
        /// custom property StartDateDomain names a DateDomain member. Enum.Parse is case-sensitive
        /// here, so a bad value is traced and the DateOnly flag decides instead: Date when it is
        /// set, otherwise DateTime.
        /// </summary>
        public static DateDomain GetPararameterDateDomain(this PageReport report, ReportParameter parameter)
        {
            if (parameter != null && parameter.DataType == ReportParameterDataType.DateTime)
            {
                string name = parameter.Name;

                string customPropertyName = name + "Domain";
                CustomPropertyDefinition customProperty = report.Report.CustomProperties[customPropertyName];
                if (customProperty != null && customProperty.Value != null && customProperty.Value.IsConstant)
                {
                    string propertyValue = customProperty.Value.ToString();
                    try
                    {
                        return (DateDomain)Enum.Parse(typeof(DateDomain), propertyValue);
                    }
                    catch (Exception)
                    {
                        DiagContext.Runner.TraceError(string.Format("Invalid DateDomain enum value '{0}' for report parameter '{1}'.", propertyValue, name));
                    }
                }

                if (parameter.DateOnly)
                {
                    return DateDomain.Date;
                }
            }

            return DateDomain.DateTime;
        }

        /// <summary>
        /// Check whether the SelectAll feature was enabled for the parameter
        /// </summary>
        /// <returns>Returns true if the parameter is multi-value and the Report has the custom property named {ParameterName}SelectAllEnabled as constant and its value is true, false otherwise.</returns>
        public static bool IsSelectAllEnabled(this PageReport report, ReportParameter parameter)
        {
            if (parameter == null || !parameter.MultiValue)
            {
                return false;
            }

            string name = parameter.Name;
            string ruleProperty = name + "SelectAllEnabled";
            CustomPropertyDefinition selectAllEnabled = report.Report.CustomProperties[ruleProperty];
            if (selectAllEnabled != null && selectAllEnabled.Value != null && selectAllEnabled.Value.IsConstant)
            {
                string propertyValue = selectAllEnabled.Value.ToString();
                try
                {
                    // Convert.ToBoolean accepts True or False in any letter case. Any other text
                    // throws FormatException, which is traced and gives false.
                    return Convert.ToBoolean(propertyValue, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    DiagContext.Runner.TraceError(string.Format("Invalid SelectAllEnabled value '{0}' for report parameter '{1}'.", propertyValue, name));
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless both an id and a version are given. Every data source that uses the
        /// semantic provider gets the same string; for modelId sales and version 4 it becomes
        /// Initial Catalog=sales; Version=4, the form ParseConnectionString reads back.
        /// </summary>
        public static void UpdateSemanticDataSourceConnection(this PageReport report, string modelId, int? modelVersion)
        {
            if (string.IsNullOrEmpty(modelId) || !modelVersion.HasValue)
            {
                return;
            }

            IEnumerable<DataSource> dataSources =
                report.Report.DataSources.Cast<DataSource>().
                    Where(x => x.ConnectionProperties.DataProvider == SemanticDataProviderName);
            foreach (DataSource dataSource in dataSources)
            {
                var connectionString = new StringBuilder();
                connectionString.Append(InitialCatalogProperty);
                connectionString.Append("=");
                connectionString.Append(modelId);
                connectionString.Append("; ");
                connectionString.Append(VersionProperty);
                connectionString.Append("=");
                connectionString.Append(modelVersion.ToString());

                dataSource.ConnectionProperties.ConnectString = (ExpressionInfo)connectionString.ToString();
            }
        }

        /// <summary>
        /// Reads only the first semantic data source. With none, both outputs are null; otherwise a
        /// connection string that lacks either part makes ParseConnectionString throw.
        /// </summary>
        public static void ResolveSemanticModelId(this PageReport report, out string modelId, out int? modelVersion)
        {
            DataSource semantic = report.Report.DataSources.Cast<DataSource>().
                FirstOrDefault(x => x.ConnectionProperties.DataProvider == SemanticDataProviderName);
            if (semantic == null)
            {
                modelId = null;
                modelVersion = null;
                return;
            }

            int parsedModelVersion;
            ParseConnectionString((string)semantic.ConnectionProperties.ConnectString, out modelId, out parsedModelVersion);
            modelVersion = parsedModelVersion;
        }

        /// <summary>
        /// Splits on ';' and then on '=', keeping only pairs of exactly two parts, so a value that
        /// itself contains '=' is dropped. Names compare ignoring case, and a later duplicate
        /// overwrites an earlier one. For "Initial Catalog=sales; Version=4" the result is sales
        /// and 4.
        /// </summary>
        private static void ParseConnectionString(string connectionString, out string modelId, out int modelVersion)
        {
            string[] properties = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            string initialCatalog = string.Empty;
            string version = string.Empty;

            foreach (string[] pair in properties.Select(property => property.Trim().
                                                                         Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries)).
                                                 Where(x => x.Length == 2))
            {
                string propertyName = pair[0].Trim();
                string propertyValue = pair[1].Trim();

                if (string.Compare(propertyName, InitialCatalogProperty, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    initialCatalog = propertyValue;
                }
                else if (string.Compare(propertyName, VersionProperty, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    version = propertyValue;
                }
            }

            // Both parts are required. A non-numeric version passes this check and then makes
            // int.Parse throw FormatException.
            if (string.IsNullOrEmpty(initialCatalog) || string.IsNullOrEmpty(version))
            {
                throw new ArgumentException(
                    "The input string was not in correct format.", "connectionString");
            }

            modelId = initialCatalog;
            modelVersion = int.Parse(version);
        }

        /// <summary>
        /// Builds a new context on each call and replaces any earlier one on the site. A null user
        /// context or observer is not added, so Get returns null for it.
        /// </summary>
        public static void CreateDataSourceContext(this PageReport report,
            IUserContext userContext,
            ICommandProcessingObserver commandObserver,
            string authToken)
        {
            var context = new DataSourceConnectionContext(authToken);

            if (userContext != null)
            {
                context.Add(userContext);
            }

            if (commandObserver != null)
            {
                context.Add(commandObserver);
            }

            // An existing ReportSite is reused so factories already registered on it are kept; any
            // other kind of site is replaced.
            var site = report.Site as ReportSite;
            if (site == null)
            {
                report.Site = site = new ReportSite(report);
            }

            site.SetDataSourceConnectionContext(context);
        }

        public static void UpdateParametersOnSelectAll(this PageReport reportDefinition, List<QuaveRen.Server.Documents.ReportParameter> taskParameters, bool skipValidation)
        {
            // Materialized before any change. Clearing DataSetReference below would otherwise
            // alter what the recursive ShouldOptimizeSelectAll sees for parameters whose related
            // parameters were already processed.
            List<GrapeCity.QuaveRen.PageReportModel.ReportParameter> optimizedParameters =
                reportDefinition.Report.ReportParameters.Cast<GrapeCity.QuaveRen.PageReportModel.ReportParameter>()
                    .Where(x => ShouldOptimizeSelectAll(x, taskParameters, reportDefinition.Report)).ToList();

            if (optimizedParameters.Any())
            {
                // Added once per call, and only when at least one parameter qualifies; the
                // expressions written below use Code.SelectAll.
                reportDefinition.Report.Classes.Add(new CodeClass()
                {
                    ClassName = typeof(SelectAll).FullName,
                    InstanceName = "SelectAll",
                });

                foreach (GrapeCity.QuaveRen.PageReportModel.ReportParameter reportParameter in optimizedParameters)
                {
                    if (skipValidation)
                    {
                        // With validation skipped, the parameter no longer points at a dataset for
                        // its valid values.
                        reportParameter.ValidValues.DataSetReference = null;
                    }

                    // Every dataset with non-empty command text is scanned, not only the one that
                    // supplies this parameter's valid values.
                    foreach (DataSet dataSet in reportDefinition.Report.DataSets.Cast<DataSet>().Where(dataSet => dataSet.Query != null && !string.IsNullOrEmpty((string)dataSet.Query.CommandText)))
                    {
                        dataSet.Query.QueryParameters.Cast<QueryParameter>().ForEach(
                            queryParameter =>
                            {
                                Match match =
                                    Regex.Match(queryParameter.Value.Expression, RegexParameterPattern);
                                if (match.Success)
                                {
                                    // A query parameter whose first reference names this report
                                    // parameter, in either form, has its whole expression replaced
                                    // by =Code.SelectAll.
                                    if (match.Groups["name"].Value == reportParameter.Name ||
                                        match.Groups["name2"].Value == reportParameter.Name)
                                    {
                                        queryParameter.Value =
                                            ExpressionInfo.FromString("=Code.SelectAll");
                                    }
                                }
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Adds a DataModel code class and a factory that builds DataModelContext from the model
        /// provider. A second call on the same report throws, since the factory registration
        /// rejects a duplicate type.
        /// </summary>
        public static void RegisterDataModelContext(this PageReport report, IModelProvider modelProvider)
        {
            report.Report.Classes.Add(new CodeClass()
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
            site.RegisterInstanceFactory<DataModelContext>(new DataModelContextFactory(modelProvider));
        }

        /// <summary>
        /// Follows the same steps as RegisterDataModelContext, for ReportUserContext under the
        /// instance name UserContext; a second call also throws on the duplicate factory.
        /// </summary>
        public static void RegisterUserContext(this PageReport report, Server.Security.UserContext userContext)
        {
            report.Report.Classes.Add(new CodeClass()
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
            site.RegisterInstanceFactory<ReportUserContext>(new ReportUserContextFactory(userContext));
        }

        /// <summary>
        /// Only the code class is added. No factory is registered on the site, so
        /// ReportSite.CreateInstance returns null for DynamicDateContext.
        /// </summary>
        public static void RegisterDynamicDateContext(this PageReport report)
        {
            report.Report.Classes.Add(new CodeClass()
            {
                ClassName = typeof(DynamicDateContext).FullName,
                InstanceName = "DynamicDateContext"
            });
        }

        /// <summary>
        /// Both overloads compare names with the invariant culture, ignoring case, and treat a null
        /// report-side parameter as no match.
        /// </summary>
        public static bool Match(this QuaveRen.Server.Documents.ReportParameter taskParameter,
            IReportParameter reportParameter)
        {
            return reportParameter != null &&
                   MatchParameterNames(taskParameter.Name, reportParameter.Name);
        }

        public static bool Match(this QuaveRen.Server.Documents.ReportParameter taskParameter, Parameter objModelParameter)
        {
            return objModelParameter != null &&
                    MatchParameterNames(taskParameter.Name, objModelParameter.Name);
        }

        private static bool MatchParameterNames(string taskParameterName,
            string reportParameterName)
        {
            return string.Compare(taskParameterName, reportParameterName,
                StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// A parameter qualifies when its valid values come from a dataset, the task gives it the
        /// SelectAll domain, that dataset reads from the semantic provider, and every report
        /// parameter the dataset's query refers to also qualifies. For City, whose dataset filters
        /// by Parameters!Country, City qualifies only if Country does; with no related parameters,
        /// All returns true.
        /// </summary>
        internal static bool ShouldOptimizeSelectAll(ReportParameter parameter,
            IList<QuaveRen.Server.Documents.ReportParameter> taskParameters, Report report)
        {
            if (parameter.ValidValues == null || parameter.ValidValues.DataSetReference == null || string.IsNullOrEmpty(parameter.ValidValues.DataSetReference.DataSetName))
            {
                return false;
            }

            // Task parameters are matched by name ignoring case, and the first match wins.
            QuaveRen.Server.Documents.ReportParameter taskParameter =
                taskParameters.FirstOrDefault(
                    tp => string.Compare(tp.Name, parameter.Name, StringComparison.InvariantCultureIgnoreCase) == 0);
            if (taskParameter == null || taskParameter.Domain != QuaveRen.Server.Documents.ReportParameterDomain.SelectAll)
            {
                return false;
            }

            if (!parameter.IsUsingSemanticDataSource(report))
            {
                return false;
            }

            IEnumerable<ReportParameter> relatedParameters = GetRelatedParameters(parameter, report);

            return relatedParameters.All(rp => ShouldOptimizeSelectAll(rp, taskParameters, report));
        }

        /// <summary>
        /// Needs the caller to have checked that ValidValues and its DataSetReference are set.
        /// Datasets and data sources are matched by exact name.
        /// </summary>
        private static bool IsUsingSemanticDataSource(this ReportParameter parameter, Report report)
        {
            DataSet relatedDataSet =
                report.DataSets.Cast<DataSet>().
                    FirstOrDefault(d => d.Name == parameter.ValidValues.DataSetReference.DataSetName);

            if (relatedDataSet == null || relatedDataSet.Query == null)
            {
                return false;
            }

            DataSource dataSource =
                report.DataSources.Cast<DataSource>().
                    FirstOrDefault(d => d.Name == relatedDataSet.Query.DataSourceName);

            if (dataSource == null || dataSource.ConnectionProperties == null)
            {
                return false;
            }

            return dataSource.ConnectionProperties.DataProvider == SemanticDataProviderName;
        }

        /// <summary>
        /// Collects, transitively, the report parameters named by the dataset's query parameters.
        /// It pairs them by the name captured in the expression, not by the query parameter's own
        /// name. A parameter whose name equals the one being expanded is skipped.
        /// </summary>
        private static IEnumerable<ReportParameter> GetRelatedParameters(ReportParameter parameter, Report report)
        {
            var parameters = new List<ReportParameter>();
            if (parameter.ValidValues == null || parameter.ValidValues.DataSetReference == null)
            {
                return parameters;
            }

            DataSet dataSetRelatedToSelectAll =
                report.DataSets.Cast<DataSet>().
                    FirstOrDefault(d => d.Name == parameter.ValidValues.DataSetReference.DataSetName);

            if (dataSetRelatedToSelectAll == null || dataSetRelatedToSelectAll.Query == null)
            {
                return parameters;
            }

            // Only query parameters whose expression holds a parameter reference are kept.
            IEnumerable<QueryParameter> queryParameters =
                dataSetRelatedToSelectAll.Query.QueryParameters.Cast<QueryParameter>().
                    Where(p => Regex.Match(p.Value.Expression, RegexParameterPattern).Success);

            foreach (QueryParameter queryParameter in queryParameters)
            {
                Match match = Regex.Match(queryParameter.Value.Expression, RegexParameterPattern);
                // On a match exactly one of the two alternatives succeeds, so this takes the
                // bang-form name if present, otherwise the Item-form name.
                string referencedName = match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["name2"].Value;
                if (referencedName == parameter.Name)
                {
                    continue;
                }

                ReportParameter relatedParameter =
                    report.ReportParameters.Cast<GrapeCity.QuaveRen.PageReportModel.ReportParameter>().
                        FirstOrDefault(p => p.Name == referencedName);

                if (relatedParameter != null)
                {
                    parameters.Add(relatedParameter);

                    // The recursion makes the list transitive. A parameter reachable by several
                    // paths appears more than once, which does not change the All check in
                    // ShouldOptimizeSelectAll.
                    parameters.AddRange(GetRelatedParameters(relatedParameter, report));
                }
            }

            return parameters;
        }
    }
}
