/*
 * Runs a data snapshot task. It deserializes the report definition and parameter values from the
 * task, resolves the values against the root report's declared parameters, and fetches data
 * through the data engine. The parameters and data are then cached together under a new GUID.
 * DataSnapshotSortExecutor later reloads the same DataSnapshot shape from the cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;

using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;

using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.ReportsCore.Data;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using GrapeCity.Enterprise.Data.DataEngine.DataProcessing;
using GrapeCity.Enterprise.Data.DataEngine.Def;

using GrapeCity.QuaveRen.Persistence;

using Newtonsoft.Json;

using static GrapeCity.QuaveRen.ReportsCore.Data.EngineDataProcessor;

using EngineDataParameter = GrapeCity.Enterprise.Data.DataEngine.DataProcessing.DataParameter;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	/// <summary>
	/// Serialized form stored in the cache: the parameter values actually used, plus the fetched
	/// data.
	/// </summary>
	internal class DataSnapshot
	{
		public DataParameter[] Parameters { get; set; }
		public ReportDataSnapshot Data { get; set; }
	}

	internal class DataParameter
	{
		public string Name { get; set; }
		public object Value { get; set; }
	}

	internal sealed partial class DataSnapshotBuilder : GenericExecutor<DataSnapshotTask>
	{
		private IReportProvider _provider;

		protected override ExecutorResult ExecuteImpl()
		{
			var serializer = SnapshotSerializer.CreateSerializer(false);

			var report = Deserialize<Report>(Task.DataDefinition, serializer);
			var inputParameters = Deserialize<DataParameter[]>(Task.DataParameters, serializer)
				.Select(p => new EngineDataParameter(p.Name, p.Value))
				.ToArray();

			var repContextProvider = DataExecutionContextProvider.Create(Task.ReportId, ReportProvider, AuthToken);
			var rootContext = repContextProvider.GetContext("Report");
			// Each input parameter is matched to the root report's parameter list by exact,
			// case-sensitive name. When no name matches, ParseValue receives null.
			inputParameters = inputParameters.Select(p => ParseValue(p, rootContext.ReportParameters.FirstOrDefault(dp => dp.Name == p.Name))).ToArray();

			// The storage locator wraps a locator whose every lookup yields an empty Resource. It
			// also gets a service container that supplies a data source connection context for the
			// same auth token.
			var repLocator = new StorageResourceLocator(new NullResourceLocator(), AuthToken);
			var serviceContainer = new ServiceContainer();
			serviceContainer.AddService(typeof(IDataSourceConnectionContext), new ReportExtension.DataSourceConnectionContext(AuthToken));
			repLocator.ServiceProvider = serviceContainer;

			ReportDataSnapshot data = EngineDataProcessor.FetchData(
				report,
				repContextProvider,
				new ReportingConfiguration(new ConfigurationProvider()).DataProviders.ToArray(),
				repLocator,
				inputParameters,
				null);

			var snapshot = new DataSnapshot
							  {
								  Parameters = inputParameters
									  .Select(p => new DataParameter {Name = p.Name, Value = p.Value}).ToArray(),
								  Data = data
							  };

			string id = Guid.NewGuid().ToString();
			Utils.CacheDataSnapshot(
				Cache,
				Policy,
				stream => { SnapshotSerializer.Save(stream, snapshot, default(SnapshotSerializer.Format), false); },
				id);

			// Format argument 0 is empty, 1 is the snapshot id and 2 is the literal "{1}". So the
			// template "a/{1}/b/{2}" becomes "a/<id>/b/{1}", which leaves a placeholder for a
			// later Format call.
			return new ExecutorResult()
			       {
				       Uri = string.Format(Task.UrlTemplate, "", id, "{1}"),
				       Metadata =
					       new Dictionary<string, object>
					       {
						       {"ReportName", report.Name},
						       {"SnapshotId", id}
					       }
			       };
		}

		/// <summary>
		/// Tries the invariant culture first, then the current culture, and throws FormatException
		/// only when both reject the text.
		/// </summary>
		private DateTime ParseDate(string value)
		{
			if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
				return result;
			if (DateTime.TryParse(value, out result))
				return result;
			throw new FormatException("Invalid DateTime format: " + value);
		}
		/// <summary>
		/// Each access takes the first non-null of: the field, a registered IReportProvider, or a
		/// newly created ReportLoader for the auth token.
		/// </summary>
		public IReportProvider ReportProvider => _provider ?? this.Get<IReportProvider>() ?? new ReportLoader(AuthToken);

		private static T Deserialize<T>(string input, JsonSerializer serializer)
		{
			using (var reader = new JsonTextReader(new StringReader(input)))
				return serializer.Deserialize<T>(reader);
		}

		private class NullResourceLocator : ResourceLocator
		{
			public override Resource GetResource(ResourceInfo resourceInfo)
			{
				return new Resource(null, null);
			}
		}
	}
}
