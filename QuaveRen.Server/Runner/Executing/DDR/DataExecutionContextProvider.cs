using System.IO;
using System;
using System.Linq;
using System.Collections.Generic;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.PageReportModel;
using TeslaDb.Common;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Implementation;
using DataExecutionContext = GrapeCity.QuaveRen.ReportsCore.Data.EngineDataProcessor.DataExecutionContext;
using IDataExecutionContextProvider = GrapeCity.QuaveRen.ReportsCore.Data.EngineDataProcessor.IDataExecutionContextProvider;
using Report = QuaveRen.Server.Documents.Report;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class DataExecutionContextProvider : IDataExecutionContextProvider
    {
        /// <summary>
        /// Keys compare without regard to case, so "Report" and "REPORT" reach the same entry.
        /// </summary>
        private readonly IDictionary<string, DataExecutionContext> _executionContexts =
            new Dictionary<string, DataExecutionContext>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The constructor is private, so instances come only from Create.
        /// </summary>
        private DataExecutionContextProvider()
        {
        }

        /// <summary>
        /// Registering a name that is already present replaces the earlier context. Null arrays
        /// become empty arrays, so a registered context never holds null collections.
        /// </summary>
        public void Register(string name, IDataSet[] dataSets, DataSource[] dataSources, GrapeCity.QuaveRen.PageReportModel.ReportParameter[] parameters)
        {
            _executionContexts[name] = new DataExecutionContext
            {
                DataSets = dataSets ?? new IDataSet[] { },
                DataSources = dataSources ?? new DataSource[] { },
                ReportParameters = parameters ?? new GrapeCity.QuaveRen.PageReportModel.ReportParameter[] { }
            };
        }

        /// <summary>
        /// An unknown name raises ArgumentException instead of returning null.
        /// </summary>
        public DataExecutionContext GetContext(string name)
        {
            DataExecutionContext context;
            if (!_executionContexts.TryGetValue(name, out context))
            {
                throw new ArgumentException($"Cannot find data execution context '{name}'.");
            }
            return context;
        }

        public static IDataExecutionContextProvider Create(string rootReportId, IReportProvider reportProvider, string authToken)
        {
            var contextProvider = new DataExecutionContextProvider();
            var contexts = new Dictionary<string, DataExecutionContext> { { "Report", GetContext(rootReportId, reportProvider) } };
            // Subreport ids arrive depth-first, and an id already seen is skipped, so each
            // subreport is downloaded and parsed once. For example, root R with subreports A and
            // B, where A and B both contain C, gives keys for A, C and B, and C is loaded once.
            GetSubreports((DocumentId)rootReportId, authToken).ForEach(subRepId =>
            {
                var key = "server:///reports/" + (string)subRepId;
                if (contexts.ContainsKey(key))
                    return;
                contexts.Add(key, GetContext((string)subRepId, reportProvider));
            });
            // The temporary dictionary compares keys with case, but Register uses the
            // case-insensitive table. Two ids that differ only in case therefore end as one entry
            // holding the later context.
            contexts.ForEach(c =>
            {
                contextProvider.Register(c.Key, c.Value.DataSets, c.Value.DataSources, c.Value.ReportParameters);
            });

            return contextProvider;
        }

        /// <summary>
        /// Downloads the report definition, loads it into a PageReport and copies its data sets,
        /// data sources and parameters into arrays. The name, model id and model version returned
        /// by Download are not used.
        /// </summary>
        private static DataExecutionContext GetContext(string reportId, IReportProvider reportProvider)
        {
            string reportName, modelId;
            int? modelVersion;
            var pageReport = new PageReport
            {
                ConfigurationProvider = new ConfigurationProvider()
            };
            using (var stream = reportProvider.Download(reportId, out reportName, out modelId, out modelVersion))
            using (var reader = new StreamReader(stream))
            {
                pageReport.Load(reader);
            }

            return new DataExecutionContext
            {
                DataSets = pageReport.Report.DataSets.Cast<DataSet>().ToArray(),
                DataSources = pageReport.Report.DataSources.ToArray(),
                ReportParameters = pageReport.Report.ReportParameters.Cast<GrapeCity.QuaveRen.PageReportModel.ReportParameter>().ToArray()
            };
        }

        /// <summary>
        /// Walks lazily in pre-order: each subreport id is yielded before the ids nested under it,
        /// and every level fetches its report from storage. A report with no subreport list yields
        /// nothing.
        /// </summary>
        private static IEnumerable<DocumentId> GetSubreports(DocumentId reportId, string authToken)
        {
            var report = Storage.Get<Report>(authToken, (string)reportId);
            foreach (var subRep in report.SubreportIds ?? Enumerable.Empty<DocumentId>())
            {
                yield return subRep;
                foreach (var nestedSubRep in GetSubreports(subRep, authToken))
                    yield return nestedSubRep;
            }
        }
    }
}
