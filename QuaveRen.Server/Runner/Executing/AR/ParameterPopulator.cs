/*
 * Runs a populate-parameters task. The task's report is loaded and wrapped parameters are built
 * from it, leaving out query-created ones whose key starts with "param:". The task's values are
 * applied and the list is serialized as XML into a cache stream keyed by the cache salt and report
 * name. The step is audited, and the result is a URI built from "<name>.xml" and the task's URL
 * template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal class ParameterPopulator : GenericExecutor<PopulateParametersTask>
    {
        private const string MimeType = "application/xml";

        /// <summary>
        /// A registered IReportProvider is preferred; otherwise every access builds a new
        /// ReportLoader carrying the current AuthToken.
        /// </summary>
        public IReportProvider ReportProvider => Get<IReportProvider>() ?? new ReportLoader { AuthToken = AuthToken };

        protected override ExecutorResult ExecuteImpl()
        {
            // The stream provider is disposed only after Populate returns, so every write into its
            // streams happens while it is open.
            using (var provider = StreamProviderFactory.Create())
            {
                return Populate(provider);
            }
        }

        private ExecutorResult Populate(ICacheStreamProvider provider)
        {
            var name = string.Empty;
            // With salt "s1", report name "Sales" gives key "s1\Sales", while an empty or null
            // name gives just "s1".
            Func<string, string> generateKey = x => string.IsNullOrEmpty(x) ? CacheSalt : $@"{CacheSalt}\{x}";

            // Download fills name through ref before the second using creates the stream, so the
            // key already includes the report's name.
            using (var report = ReportProvider.Download(Task.ReportId, ref name))
            using (var stream = provider.Create(generateKey(name), MimeType))
            {
                // A null name becomes empty for the audit record and for the result file name.
                name = name ?? "";

                // A parameter is dropped only when it was query-created and its trimmed key starts
                // with "param:", in a case-sensitive match. A query-created parameter keyed "
                // param:Region" is dropped, while one keyed "Region" or not query-created is kept.
                var parameters = report.Parameters.Cast<Parameter>()
                        .Where(p => !p.QueryCreated || string.IsNullOrEmpty(p.Key) || p.Key.Trim().IndexOf("param:", StringComparison.InvariantCulture) != 0)
                        .Select(p => new ReportParameter(p))
                        .ToList();
                parameters.SetParameters(Task.Parameters);
                // Serialization writes into the stream inside the using block, before the stream
                // is disposed.
                ParametersSurrogate.Serialize(parameters.Cast<IReportParameter>().ToList(), stream);

                // The record is passed as a factory keyed by AccessionCode; its parameter text
                // comes from the values after the task's values were applied.
                Audit(() => new AuditRecord
                {
                    Id = AccessionCode,
                    OperationContext = CreateAuditContext(name, parameters)
                });
            }

            // An empty report name gives an empty file name in the result instead of ".xml".
            return UriResult(string.IsNullOrEmpty(name) ? "" : $"{name}.xml", Task.UrlTemplate);
        }

        private AuditOperationContext CreateAuditContext(string name, IEnumerable<IReportParameter> parameters)
        {
            return new UserOperationContext
            {
                ActionType = AuditActionType.ExportParameters,
                ResourceInfo = new ReportResourceInfo
                {
                    ResourceId = Task.ReportId,
                    ResourceType = AuditResourceType.Report,
                    ResourceName = name
                },
                OperationInfo = new ReportOperationInfo
                {
                    Parameters = AuditHelper.SerializeParamsToString(parameters)
                }
            };
        }
    }
}
