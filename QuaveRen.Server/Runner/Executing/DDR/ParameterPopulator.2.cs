/*
 * Loads the task's report definition, applies the task's parameter values to the report's runtime
 * parameters, and saves the resulting parameter list into a cache stream keyed by the cache salt
 * under the application/xml mime type. ExecuteImpl opens a stream provider and hands it to
 * Populate, which switches the thread culture to the report's culture and restores the previous
 * one in a finally block. UpdateReport registers user, dynamic-date and optional data-model
 * contexts before the document is created. SetParameters then merges task values into the runtime
 * parameters. An audit record and a URI result built from the task's URL template complete the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using ReportParameterDefinition = GrapeCity.QuaveRen.PageReportModel.ReportParameter;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class ParameterPopulator : GenericExecutor<PopulateParametersTask>
    {
        /// <summary>
        /// Mime type passed when creating the cache stream that receives the serialized parameters.
        /// </summary>
        private const string MimeType = "application/xml";

        /// <summary>
        /// Uses the registered IReportProvider when present; otherwise a new ReportLoader is built
        /// on every read, because the fallback is not stored.
        /// </summary>
        public IReportProvider ReportProvider
        {
            get { return Get<IReportProvider>() ?? new ReportLoader(AuthToken); }
        }

        private IResourceProvider _modelProvider;
        /// <summary>
        /// An explicitly assigned provider wins; when it is null, each read creates a new
        /// ModelLoader for the current auth token.
        /// </summary>
        public IResourceProvider ModelProvider
        {
            get { return _modelProvider ?? new ModelLoader(AuthToken); }
            set { _modelProvider = value; }
        }

        protected override ExecutorResult ExecuteImpl()
        {
            using (var provider = StreamProviderFactory.Create())
                return Populate(provider);
        }

        private ExecutorResult Populate(ICacheStreamProvider provider)
        {
            var result = string.Empty;
            // Read once so the same key is used both for the cache stream and for the trace
            // message.
            var salt = CacheSalt;
            // Captured before any work so the finally block can restore it even if loading,
            // evaluation or serialization throws.
            var oldCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            try
            {
                using (var data = ReportProvider.Download(Task.ReportId, out string reportName, out string modelId, out int? modelVersion).Copy())
                using (var reader = new StreamReader(data))
                {
                    using (var reportDef = new PageReport { ConfigurationProvider = new ConfigurationProvider() })
                    {
                        // Wraps the report's existing locator rather than replacing it, adding the
                        // caller's auth token; this is done before Load is called.
                        reportDef.ResourceLocator = new StorageResourceLocator(
                            reportDef.ResourceLocator,
                            AuthToken);
                        reportDef.Load(reader);

                        reportDef.UpdateParametersOnSelectAll(Task.Parameters, false);
                        reportDef.Report.Name = reportName;
                        System.Globalization.CultureInfo reportCulture = reportDef.GetReportCulture();
                        // From here on, culture-sensitive parsing in SetParameters and report
                        // evaluation uses the report's culture instead of the server thread's
                        // culture.
                        System.Threading.Thread.CurrentThread.CurrentCulture = reportCulture;
                        // Runs before the document is obtained, so user, dynamic-date and model
                        // contexts are already registered when CreateDataSourceContext runs below.
                        UpdateReport(reportDef, modelId, modelVersion);

                        using (var document = reportDef.Document)
                        {
                            // Collects command processing information during data source work; the
                            // same instance is later handed to the audit context.
                            var observer = new CommandProcessingObserver();
                            document.PageReport.CreateDataSourceContext(Task.ResolveDataContext(), observer, AuthToken);
                            // ToList takes a snapshot, so the serializer and anything else see one
                            // fixed list rather than re-enumerating the dictionary values.
                            var parametersToSave = SetParameters(document.PageReport, document.Parameters, Task.Parameters, reportCulture).ToList();
                            using (var output = provider.Create(salt, MimeType))
                            {
                                parametersToSave.Serialize(output);
                            }

                            DiagContext.Runner.TraceVerbose("Finished parameters population, cache key: " + salt);
                            var auditParams = new AuditHelper.CreateAuditContextParameters
                            {
                                ActionType = Auditing.AuditActionType.ParametersPopulate,
                                ReportDef = document.PageReport,
                                ReportParameters = document.Parameters,
                                Task = Task,
                                CommandObserver = observer,
                                AuthToken = AuthToken,
                                AgentHost = StateProvider.GetHostName()
                            };
                            Audit(() => new Auditing.AuditRecord
                            {
                                Id = AccessionCode,
                                OperationContext = AuditHelper.CreateReportTaskAuditContext(auditParams)
                            });
                        }
                    }
                }
                // The result string is still empty at this point and is combined with the task's
                // URL template.
                return UriResult(result, Task.UrlTemplate);
            }
            finally
            {
                // Restores the culture captured before the report culture was applied, on success
                // and on failure alike.
                System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        /// <summary>
        /// Wraps every runtime parameter in a ReportParameter keyed by name, then visits them in
        /// the order given by ParameterSorting to set flags and values. The result comes back in
        /// the report's own order, because OrderedDictionary keeps insertion order. Two parameters
        /// with the same name would make OrderedDictionary.Add throw ArgumentException.
        /// </summary>
        private static IEnumerable<IReportParameter> SetParameters(PageReport reportDef, ParameterCollection reportParameters,
            ICollection<Documents.ReportParameter> taskParameters, System.Globalization.CultureInfo reportCulture)
        {
            var sortedParameters = ParameterSorting.SortParameters(reportParameters);
            var parameters = new OrderedDictionary();
            foreach (var parameter in reportParameters.Cast<Parameter>().Select(p => new ReportParameter(p, reportDef)))
            {
                parameters.Add(parameter.Name, parameter);
            }

            foreach (var runtimeParameter in sortedParameters)
            {
                // Null when the task supplies nothing for this parameter; the first match wins if
                // several task entries match.
                var taskParameter = taskParameters.FirstOrDefault(t => t.Match(runtimeParameter));
                var parameter = parameters[runtimeParameter.Name] as ReportParameter;
                if (taskParameter == null)
                {
                    // Without a task value, the parameter counts as unspecified only when it has
                    // no default values, whether the list is null or empty.
                    parameter.IsUnspecified = runtimeParameter.DefaultValues == null || runtimeParameter.DefaultValues.Count == 0;
                    // Marks select-all when the current value's text equals the select-all value's
                    // text, ignoring case; for example, current "ALL" against select-all "all"
                    // sets the flag.
                    if (runtimeParameter.CurrentValue != null && runtimeParameter.SelectAllValue != null
                        && runtimeParameter.CurrentValue.ToString().Equals(runtimeParameter.SelectAllValue.Value.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        parameter.IsSelectAll = true;
                    }
                }
                else
                {
                    // Exact, case-sensitive name match; First throws InvalidOperationException if
                    // the definition has no parameter with this name.
                    var definition = reportDef.Report.ReportParameters.Cast<ReportParameterDefinition>().First(p => p.Name == runtimeParameter.Name);
                    ParameterExtension.Parse(runtimeParameter, definition, taskParameter, reportCulture, parameter.DateDomain);
                    if (taskParameter.Domain == ReportParameterDomain.SelectAll)
                    {
                        parameter.IsSelectAll = true;
                    }
                    else if (taskParameter.Domain == ReportParameterDomain.Dynamic && runtimeParameter.DataType == ParameterType.DateTime)
                    {
                        // Dynamic date values are rebuilt one by one. runtimeParameter.Values is
                        // indexed by the same position, so it needs at least as many entries as
                        // the task supplied.
                        var values = new List<IReportParameterValue>();
                        for (var i = 0; i < taskParameter.Values.Length; i++)
                        {
                            var value = taskParameter.Values[i];
                            var date = DynamicDateEvaluator.Evaluate(value, DateTime.Now, parameter.DateDomain, reportCulture);
                            var runtimeValue = runtimeParameter.Values[i];
                            // A value that evaluates to a date is stored as its own expression
                            // text, for both label and value, not as the computed date; a value
                            // that does not evaluate keeps the runtime label and value found at
                            // that index.
                            values.Add(date.HasValue ? new ReportParameterValue(value, value) : new ReportParameterValue(runtimeValue.Label, runtimeValue.Value));
                        }
                        parameter.Values = values;
                    }
                }
            }

            // Values come back in insertion order, which is the report's declaration order, not
            // the sorted order used above.
            return parameters.Values.Cast<IReportParameter>();
        }

        private void UpdateReport(PageReport report, string modelId, int? modelVersion)
        {
            report.RegisterUserContext(Task.ResolveUserContext());
            report.RegisterDynamicDateContext();
            // The data model wiring is skipped unless a non-empty model id and a model version are
            // both present.
            if (string.IsNullOrEmpty(modelId) || !modelVersion.HasValue)
                return;

            report.UpdateSemanticDataSourceConnection(modelId, modelVersion);
            // Builds the resource name as "id?version"; for example, model id "m1" with version 3
            // gives "m1?3".
            var resourceName = string.Format("{0}?{1}", modelId, modelVersion);
            var modelProvider = new ModelProvider(ModelProvider, resourceName);
            report.RegisterDataModelContext(modelProvider);
        }
    }
}
