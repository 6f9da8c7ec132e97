/*
 * Loads a report definition by id, keeps its parameters except query-created ones whose key starts
 * with "param:", applies the task's parameter values and writes them as XML into a cache stream
 * keyed by the cache salt and report name. It then records an audit entry and returns a URI result
 * naming "<name>.xml".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
	/// <summary>
	/// Represents the ParameterPopulator Task executor.
	/// </summary>
	internal class ParameterPopulator : GenericExecutor<PopulateParametersTask>
	{
		private const string MimeType = "application/xml";

		public IReportProvider ReportProvider
		{
			get
			{
				var res = Get<IReportProvider>();
				// Nothing is stored here, so each access without a registered provider builds a
				// new ReportLoader.
				return res ?? new ReportLoader { AuthToken = AuthToken };
			}
		}

		/// <summary>
		/// Runs populate prearameter task.
		/// </summary>
		/// <returns>A result of running task</returns>
		protected override ExecutorResult ExecuteImpl()
		{
			using (var provider = StreamProviderFactory.Create())
			{
				return Populate(provider);
			}
		}

		private ExecutorResult Populate(ICacheStreamProvider provider)
		{
			var name = string.Empty;
			// Example: salt "abc" and name "Sales" give "abc\Sales"; a null or empty name gives
			// just "abc".
			Func<string, string> getCacheKey =
				x => (string.IsNullOrEmpty(x) ? CacheSalt : CacheSalt + @"\" + x);

			// Download fills name before getCacheKey(name) runs on the next line, so the stream
			// key already includes the downloaded name.
			using (var report = ReportProvider.Download(Task.ReportId, ref name))
			using (var stream = provider.Create(getCacheKey(name), MimeType))
			{
				name = name ?? "";
				// A parameter is dropped only when it is query-created and its trimmed key begins
				// with "param:"; non-query parameters and those with an empty key are always kept.
				var parameters = new List<ReportParameter>(
					report.Parameters.Cast<Parameter>()
						.Where(p => !p.QueryCreated ||
							string.IsNullOrEmpty(p.Key) ||
							p.Key.Trim().IndexOf("param:", StringComparison.InvariantCulture) != 0)
						.Select(p => new ReportParameter(p)));

				parameters.SetParameters(Task.Parameters);
				ParametersSurrogate.Serialize(parameters.Cast<IReportParameter>().ToList(), stream);
				Audit(() => 
					new AuditRecord
						{Id = AccessionCode, OperationContext = CreateAuditContext(name, parameters)});
			}
			// With an empty name the file part of the result is empty rather than ".xml".
			return UriResult(string.IsNullOrEmpty(name) ? "" : name + ".xml", Task.UrlTemplate);
		}

		private AuditOperationContext CreateAuditContext(string name, IEnumerable<IReportParameter> parameters)
		{
			return new UserOperationContext
			{
				ActionType = AuditActionType.BeginPopulateParameters,
				ResourceInfo = new ReportResourceInfo
				{
					ResourceId = Task.ReportId,
					ResourceType = AuditResourceType.Report,
					ResourceName = name,
				},
				OperationInfo = new ReportOperationInfo()
				{
					Parameters = AuditHelper.SerializeParamsToString(parameters)
				}
			};
		}
	}
}
