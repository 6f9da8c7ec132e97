/*
 * Builds, for a root report and every subreport reachable from it, the data sets, data sources and
 * report parameters the data engine needs, and hands them back by name. Create downloads and
 * parses each report through the report provider, walks the subreport tree from storage, and
 * registers one context per report. GetContext then looks a context up by that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using QuaveRen.Server.Core;
using QuaveRen.Server.Implementation;

using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.PageReportModel;

using TeslaDb.Common;

using static GrapeCity.QuaveRen.ReportsCore.Data.EngineDataProcessor;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	internal class DataExecutionContextProvider : IDataExecutionContextProvider
	{
		/// <summary>
		/// Lookups ignore case, so "Report" and "report" reach the same entry.
		/// </summary>
		private readonly IDictionary<string, DataExecutionContext> _executionContexts =
			new Dictionary<string, DataExecutionContext>(StringComparer.OrdinalIgnoreCase);

		private DataExecutionContextProvider()
		{
		}

		/// <summary>
		/// Registering a name that is already present replaces its context. A null array is stored
		/// as an empty one, so later readers find an empty array instead of null.
		/// </summary>
		public void Register(string name, IDataSet[] dataSets, DataSource[] dataSources, ReportParameter[] parameters)
		{
			_executionContexts[name] = new DataExecutionContext
				{
					DataSets = dataSets ?? new IDataSet[0],
					DataSources = dataSources ?? new DataSource[0],
					ReportParameters = parameters ?? new ReportParameter[0]
				};
		}

		/// <summary>
		/// An unknown name raises ArgumentException instead of returning null.
		/// </summary>
		public DataExecutionContext GetContext(string name)
		{
			if (!_executionContexts.TryGetValue(name, out DataExecutionContext context))
				throw new ArgumentException("Cannot find data execution context '" + name + "'.");
			return context;
		}

		public static IDataExecutionContextProvider Create(string rootReportId, IReportProvider reportProvider,
		                                                   string authToken)
		{
			var contextProvider = new DataExecutionContextProvider();

			// The root report is keyed "Report", which is the name DataSnapshotBuilder reads back.
			// Subreports are keyed by a server URI built from their id.
			var contexts = new Dictionary<string, DataExecutionContext>()
			               {
				               {"Report", GetContext(rootReportId, reportProvider)}
			               };

			// A subreport reached twice through different parents is stored once; the later entry
			// replaces the earlier one.
			GetSubreports((DocumentId)rootReportId, authToken)
				.ForEach(subRepId => contexts["server:///reports/" + (string)subRepId] = GetContext((string)subRepId, reportProvider));

			// This local dictionary compares keys with case, but Register's dictionary does not,
			// so two keys that differ only in case end up as one registered entry.
			contexts.ForEach(c => contextProvider.Register(c.Key, c.Value.DataSets, c.Value.DataSources, c.Value.ReportParameters));

			return contextProvider;
		}

		private static DataExecutionContext GetContext(string reportId, IReportProvider reportProvider)
		{
			var pageReport = new PageReport
			                 {
				                 ConfigurationProvider = new ConfigurationProvider()
			                 };


			Stream stream = reportProvider.Download(reportId, out var report, out var parameters, out int? layout);

			using (stream)
				using (var reader = new StreamReader(stream))
					pageReport.Load(reader);

			return new DataExecutionContext
			       {
				       DataSets = pageReport.Report.DataSets.Cast<DataSet>().ToArray(),
				       DataSources = pageReport.Report.DataSources.ToArray(),
				       ReportParameters = pageReport.Report.ReportParameters.Cast<ReportParameter>().ToArray()
			       };
		}

		/// <summary>
		/// Walks depth-first, each parent before its children. If the root lists A and B and A
		/// lists C, the order is A, C, B.
		/// </summary>
		private static IEnumerable<DocumentId> GetSubreports(DocumentId reportId, string authToken)
		{
			var report= Storage.Get<QuaveRen.Server.Documents.Report>(authToken, (string)reportId);
			foreach (var subreportId in report.SubreportIds ?? Enumerable.Empty<DocumentId>())
			{
				yield return subreportId;
				foreach (var id in GetSubreports(subreportId, authToken))
					yield return id;
			}
		}
	}
}
