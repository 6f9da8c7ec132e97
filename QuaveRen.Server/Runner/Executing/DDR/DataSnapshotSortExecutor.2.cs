/*
 * Re-sorts a cached data snapshot. It loads the DataSnapshot stored under the task's document id
 * and turns the task's JSON sort state into an InteractiveSortState. The data engine then rebuilds
 * the result tree using the saved parameters and freshly built report contexts. The rebuilt tree
 * is cached under a new GUID, and a URI pointing to it is returned.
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
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Persistence;

using Newtonsoft.Json;

using EngineDataParameter = GrapeCity.Enterprise.Data.DataEngine.DataProcessing.DataParameter;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	internal sealed class DataSnapshotSortExecutor : GenericExecutor<DataSnapshotSortTask>
	{
		private IReportProvider _provider;

		protected override ExecutorResult ExecuteImpl()
		{
			string docId = Task.DocumentId;
			// A missing cache entry and an entry without a stream both end in the same
			// DocumentNotInCache error.
			var cacheValue = Cache.Get(docId);
			if (cacheValue == null)
				throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");

			Stream value = cacheValue.Value;
			if (value == null)
				throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");

			DataSnapshot input;
			// The cached stream is disposed right after loading, whether or not loading succeeds.
			using (value)
			{
				input = SnapshotSerializer.Load<DataSnapshot>(value, default(SnapshotSerializer.Format));
			}

			InteractiveSortState interactiveSortState = ParseInteractiveSortState(Task.SortState);

			GrapeCity.Enterprise.Data.DataEngine.DataTree<object>.Snapshot data = EngineDataProcessor.RebuildResultTree(
				input.Data,
				(input.Parameters ?? Enumerable.Empty<DataParameter>()).Select(p => new EngineDataParameter(p.Name, p.Value)).ToArray(),
				DataExecutionContextProvider.Create(Task.ReportId, ReportProvider, AuthToken),
				interactiveSortState
				);

			// The new entry holds the rebuilt tree rather than a DataSnapshot. The URI template is
			// filled the same way as in DataSnapshotBuilder.
			string id = Guid.NewGuid().ToString();
			Utils.CacheDataSnapshot(
				Cache,
				Policy,
				stream => { SnapshotSerializer.Save(stream, data, default(SnapshotSerializer.Format), false); },
				id);

			return new ExecutorResult()
			{
				Uri = string.Format(Task.UrlTemplate, "", id, "{1}"),
				Metadata =
					new Dictionary<string, object>
					{
						{"ReportName", input.Data.ReportDataDefinition.Name},
					}
			};
		}

		public IReportProvider ReportProvider => _provider ?? this.Get<IReportProvider>() ?? new ReportLoader(AuthToken);

		private static T Deserialize<T>(string input, JsonSerializer serializer)
		{
			using (var reader = new JsonTextReader(new StringReader(input)))
				return serializer.Deserialize<T>(reader);
		}

		/// <summary>
		/// Expects JSON such as {"0": {"key": {"Expression": "...", "Direction": ...}}}. The outer
		/// integer key is the level passed to Set. Each inner key and its SortItem become one
		/// InteractiveSort, built from the parsed expression and the direction.
		/// </summary>
		private static InteractiveSortState ParseInteractiveSortState(string source)
		{
			var input = Deserialize<Dictionary<int, Dictionary<string, SortItem>>>(source, new JsonSerializer());

			var state = new InteractiveSortState();
			foreach (var levelItem in input)
			{
				state.Set(
					levelItem.Key,
					levelItem
						.Value
						.Select(s => new InteractiveSort(ExpressionInfo.Parse(s.Value.Expression), s.Key, s.Value.Direction))
						.ToArray()
				);
			}

			return state;
		}
		private class SortItem
		{
			public string Expression { get; set; }
			public SortDirection Direction { get; set; }
		}
	}
}
