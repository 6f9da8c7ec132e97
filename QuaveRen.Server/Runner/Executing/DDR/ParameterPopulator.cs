/*
 * Runs a parameter-population task. It downloads a report definition, loads it with the merged
 * configuration, applies the task's parameter values and serializes the resulting parameter list
 * to a cache stream keyed by the cache salt. Populate switches the thread culture to the report's
 * culture for this work and restores it in a finally block. SetParameters matches each runtime
 * parameter to a task parameter, and ParameterExtension.Parse turns the task's strings into typed
 * values according to the parameter domain. After serialization an audit record is written, and
 * the result is a URI built from the task's URL template.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	internal class ParameterPopulator : GenericExecutor<PopulateParametersTask>
	{
		#region Const Fields

		private const string MimeType = "application/xml";

		#endregion

		#region Fields

		private IResourceProvider _modelProvider;

		#endregion

		#region Properties

		public IReportProvider ReportProvider
		{
			// A registered IReportProvider is used when present; otherwise a new loader is created
			// on each access.
			get { return Get<IReportProvider>() ?? new ReportLoader(AuthToken); }
		}

		public IResourceProvider ModelProvider
		{
			// Unless a provider was assigned, each read creates a new loader bound to the current
			// AuthToken.
			get { return _modelProvider ?? new ModelLoader(AuthToken); }
			set { _modelProvider = value; }
		}

		#endregion

		#region Methods

		protected override ExecutorResult ExecuteImpl()
		{
			using (var provider = StreamProviderFactory.Create())
				return Populate(provider);
		}

		private ExecutorResult Populate(ICacheStreamProvider provider)
		{
			var actionResult = string.Empty;
			var cacheKey = CacheSalt;
			// Captured so the finally block can restore it after the thread is switched to the
			// report culture.
			var currentCulture = Thread.CurrentThread.CurrentCulture;

			try
			{
				using (var reportStream = ReportProvider.Download(Task.ReportId, out var reportName, out var modelId, out var modelVersion).Copy())
				using (var streamReader = new StreamReader(reportStream))
				{
					using (var report = new GrapeCity.QuaveRen.PageReport { ConfigurationProvider = new ConfigurationProvider() })
					{
						report.ResourceLocator = new StorageResourceLocator(report.ResourceLocator, AuthToken);
						report.Load(streamReader);

						report.UpdateParametersOnSelectAll(Task.Parameters, false);

						report.Report.Name = reportName;

						var reportCulture = report.GetReportCulture();
						// Culture-sensitive parsing and dynamic date evaluation below run in the
						// report's culture until the finally block restores the original.
						Thread.CurrentThread.CurrentCulture = reportCulture;

						// Registers user and dynamic-date contexts, and the data-model context
						// when one is known, before the document is opened.
						UpdateReport(report, modelId, modelVersion);

						using (var document = report.Document)
						{
							var commandObserver = new CommandProcessingObserver();

							document.PageReport.CreateDataSourceContext(Task.ResolveDataContext(), commandObserver, AuthToken);

							var reportParameters = SetParameters(document.PageReport, document.Parameters, Task.Parameters, reportCulture).ToList();

							// Stored under cacheKey, which is CacheSalt, with MIME type
							// application/xml.
							using (var stream = provider.Create(cacheKey, MimeType))
								ParametersSurrogate.Serialize(reportParameters, stream);

							DiagContext.Runner.TraceVerbose("Finished parameters population, cache key: " + cacheKey);

							var auditParams = new AuditHelper.CreateAuditContextParameters
							{
								ActionType = AuditActionType.Normal,
								ReportDef = document.PageReport,
								ReportParameters = document.Parameters,
								Task = Task,
								CommandObserver = commandObserver,
								AuthToken = AuthToken,
								AgentHost = StateProvider.GetHostName(),
							};

							Audit(() => new AuditRecord
							{
								Id = AccessionCode,
								OperationContext = AuditHelper.CreateReportTaskAuditContext(auditParams),
							});

							return UriResult(actionResult, Task.UrlTemplate);
						}
					}
				}
			}
			finally
			{
				// Runs even when download, load or serialization throws, so the thread never keeps
				// the report culture.
				Thread.CurrentThread.CurrentCulture = currentCulture;
			}
		}

		/// <summary>
		/// Wraps each report parameter in a ReportParameter kept in an OrderedDictionary, so the
		/// output follows the collection's order while processing follows SortParameters. Runtime
		/// parameters without a task value are only flagged. Those with one are parsed from the
		/// task and then marked select-all (Valid domain) or given new display values (Custom
		/// DateTime).
		/// </summary>
		private static IEnumerable<IReportParameter> SetParameters(
			GrapeCity.QuaveRen.PageReport reportDef,
			GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterCollection reportParameters,
			ICollection<QuaveRen.Server.Documents.ReportParameter> taskParameters,
			CultureInfo reportCulture)
		{
			var parameters = reportParameters.SortParameters();
			var mapping = new OrderedDictionary();

			// OrderedDictionary.Add throws on a duplicate key, so parameter names must be unique.
			foreach (ReportParameter parameter in reportParameters.Cast<GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter>().Select(
				reportParameter => new ReportParameter(reportParameter, reportDef)))
				mapping.Add(parameter.Name, parameter);

			foreach (var runtimeParameter in parameters)
			{
				var taskParameter = taskParameters.FirstOrDefault(
					x => x.Match(runtimeParameter));
				var rdlParameter = mapping[runtimeParameter.Name] as ReportParameter;

				if (taskParameter == null)
				{
					// For example, a parameter with no task value and no default values is flagged
					// unspecified.
					rdlParameter.IsUnspecified =
						runtimeParameter.DefaultValues == null || runtimeParameter.DefaultValues.Count == 0;

					// Compared by string form ignoring case, so a current value "ALL" matches a
					// select-all value "all".
					if (runtimeParameter.CurrentValue != null && runtimeParameter.SelectAllValue != null &&
						runtimeParameter.CurrentValue.ToString().Equals(runtimeParameter.SelectAllValue.Value.ToString(), StringComparison.OrdinalIgnoreCase))
					{
						rdlParameter.IsSelectAll = true;
					}
				}
				else
				{
					// First throws if the definition has no parameter with exactly this name; the
					// comparison is case-sensitive.
					var modelParameter =
						reportDef.Report.ReportParameters.Cast<GrapeCity.QuaveRen.PageReportModel.ReportParameter>()
							.First(p => p.Name == runtimeParameter.Name);

					// Replaces the runtime values from the task's strings; a null Values array
					// leaves them untouched.
					runtimeParameter.Parse(modelParameter, taskParameter, reportCulture, rdlParameter.DateDomain);

					switch (taskParameter.Domain)
					{
						case ReportParameterDomain.Valid:
							rdlParameter.IsSelectAll = true;
							break;

						// Task values that evaluate as dynamic dates keep their raw text as both
						// label and value instead of the evaluated date. Other values take label
						// and value from the parsed runtime value at the same index, which lines
						// up because Parse produced one runtime value per task value.
						case ReportParameterDomain.Custom when runtimeParameter.DataType == ParameterType.DateTime:
						{
							var values = new List<IReportParameterValue>();

							for (var i = 0; i < taskParameter.Values.Length; i++)
							{
								var value = taskParameter.Values[i];

								var dyDateValue = DynamicDateEvaluator.Evaluate(value, DateTime.Now, rdlParameter.DateDomain, reportCulture);
								var parameterValue = runtimeParameter.Values[i];

								values.Add(
									dyDateValue != null ? new ReportParameterValue(value, value) : new ReportParameterValue(parameterValue.Label, parameterValue.Value));
							}

							rdlParameter.Values = values;
							break;
						}
					}
				}
			}

			// Wrappers are returned in insertion order, not in the sorted processing order.
			return mapping.Values.Cast<IReportParameter>();
		}

		private void UpdateReport(GrapeCity.QuaveRen.PageReport report, string modelId, int? modelVersion)
		{
			report.RegisterUserContext(Task.ResolveUserContext());
			report.RegisterDynamicDateContext();

			// The semantic connection and model context need both an id and a version; without
			// them only user and dynamic-date contexts are registered.
			if (string.IsNullOrEmpty(modelId) || modelVersion == null)
				return;

			report.UpdateSemanticDataSourceConnection(modelId, modelVersion);

			// For example, model id "m1" with version 3 gives the key "m1?3".
			var modelKey = $"{modelId}?{modelVersion}";

			var provider = new ModelProvider(ModelProvider, modelKey);

			report.RegisterDataModelContext(provider);
		}

		#endregion
	}

	internal static class ParameterExtension
	{
		/// <summary>
		/// The None domain parses each string with the invariant culture. Custom tries dynamic-date
		/// evaluation first for DateTime. Valid uses "(select all)" when valid values have no
		/// dataset reference, the definition's select-all value when set, or otherwise copies of
		/// all runtime valid values. Existing values are replaced only when the new array is
		/// non-empty.
		/// </summary>
		public static void Parse(
			this GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter runtimeParameter,
			GrapeCity.QuaveRen.PageReportModel.ReportParameter rdlParameter,
			QuaveRen.Server.Documents.ReportParameter taskParameter,
			CultureInfo culture,
			DateDomain dateDomain)
		{
			if (taskParameter == null || taskParameter.Values == null)
			{
				return;
			}

			ParameterValue[] newValues;

			switch (taskParameter.Domain)
			{
				case ReportParameterDomain.None:
					newValues = taskParameter.Values.Select(value => new ParameterValue { Value = Parse(runtimeParameter.DataType, value) }).ToArray();

					break;

				case ReportParameterDomain.Custom:
					newValues =
						taskParameter.Values.Select(value => new ParameterValue { Value = Eval(runtimeParameter.DataType, value, culture, dateDomain) })
							.ToArray();

					break;

				case ReportParameterDomain.Valid:
					if (rdlParameter.ValidValues.DataSetReference == null)
					{
						newValues = new[]
						{
							new ParameterValue { Value = "(select all)" }
						};
					}
					else if (rdlParameter.SelectAllValue != null)
					{
						newValues = new[]
						{
							new ParameterValue { Value = Parse(runtimeParameter.DataType, (string)rdlParameter.SelectAllValue) }
						};
					}
					else
					{
						newValues = runtimeParameter.ValidValues.Cast<ParameterValue>().Select(value => new ParameterValue { Value = value.Value }).ToArray();
					}

					break;

				default:
					throw new NotSupportedException("The specified parameter domain not supported.");
			}

			if (newValues.Any())
			{
				runtimeParameter.Values.Clear();
				runtimeParameter.Values.AddRange(newValues);
			}
		}

		/// <summary>
		/// None and Custom yield a task parameter with the labels of the current values; Valid
		/// yields one carrying only the domain.
		/// </summary>
		public static QuaveRen.Server.Documents.ReportParameter Convert(this GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter parameter, ReportParameterDomain domain)
		{
			if (parameter == null)
				throw new ArgumentNullException(nameof(parameter));

			switch (domain)
			{
				case ReportParameterDomain.None:

				case ReportParameterDomain.Custom:
					return new QuaveRen.Server.Documents.ReportParameter(parameter.Name, parameter.Values.Cast<ParameterValue>().Select(x => x.Label).ToArray());

				case ReportParameterDomain.Valid:
					return new QuaveRen.Server.Documents.ReportParameter(parameter.Name, domain);

				default:
					throw new NotSupportedException("The specified parameter domain not supported.");
			}
		}

		/// <summary>
		/// Uses the invariant culture, so "1.5" as Float gives 1.5 under any thread culture; other
		/// types return the input string unchanged.
		/// </summary>
		private static object Parse(ParameterType type, string value)
		{
			if (value == null)
				return null;

			var result = (object)value;

			try
			{
				switch (type)
				{
					case ParameterType.Boolean:
						result = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
						break;

					case ParameterType.DateTime:
						result = System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
						break;

					case ParameterType.Integer:
						result = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
						break;

					case ParameterType.Float:
						result = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
						break;
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				// Format errors and overflows, such as "abc" or "3000000000" as Integer, are
				// logged and returned as text.
				DiagContext.Runner.TraceError($"Cannot convert {value} value to {type} type.");
			}

			return result;
		}

		/// <summary>
		/// Dynamic date evaluation is tried only for DateTime, against the current local time; a
		/// null result falls back to invariant parsing.
		/// </summary>
		private static object Eval(ParameterType type, string value, CultureInfo culture, DateDomain dateDomain)
		{
			if (value == null)
				return null;

			if (type == ParameterType.DateTime)
			{
				var dynamicDateValue = DynamicDateEvaluator.Evaluate(value, DateTime.Now, dateDomain, culture);

				if (dynamicDateValue != null)
					return dynamicDateValue;
			}

			return Parse(type, value);
		}

		/// <summary>
		/// Treats DBNull and null as equal in either direction, so a DBNull entry matches a null
		/// probe and a null entry matches DBNull; other pairs use object.Equals.
		/// </summary>
		internal static bool Contains(this GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterValueCollection values, object value)
		{
			return values.Cast<GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.ParameterValue>().Any(
				parameterValue =>
				{
					if (parameterValue.Value != DBNull.Value || value != null)
						if (parameterValue.Value != null || value != DBNull.Value)
							return Equals(parameterValue.Value, value);

					return true;
				});
		}
	}
}
