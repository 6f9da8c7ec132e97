/*
 * Applies a new interactive sort to a data snapshot held in the cache and caches the result as a
 * new snapshot. ExecuteImpl loads the serialized snapshot by the task's document id and parses the
 * task's JSON sort state. It then has the data engine rebuild the result tree, using the stored
 * parameters and the data execution contexts of the task's report and its subreports. The rebuilt
 * tree is stored under a fresh GUID, and the returned URI points at that new entry; the source
 * snapshot is not removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using GrapeCity.QuaveRen.Persistence;
using Newtonsoft.Json;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using GrapeCity.QuaveRen.ReportsCore.Data;
using GrapeCity.Enterprise.Data.DataEngine.DataProcessing;
using GrapeCity.Enterprise.Data.DataEngine.Def;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using EngineDataParameter = GrapeCity.Enterprise.Data.DataEngine.DataProcessing.DataParameter;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Represents the execution code for the <see cref="QuaveRen.Server.Implementation.DataSnapshotSortTask"/> task.
    /// </summary>
    /// <seealso cref="GenericExecutor{QuaveRen.Server.Implementation.DataSnapshotSortTask}" />
    internal sealed class DataSnapshotSortExecutor : GenericExecutor<DataSnapshotSortTask>
    {
        private IReportProvider _provider;

        protected override ExecutorResult ExecuteImpl()
        {
            var snapshotId = Task.DocumentId;
            var cacheValue = Cache.Get(snapshotId);
            // A missing cache entry and an entry without a stream both raise the same
            // DocumentNotInCache error, which asks the client to refresh.
            if (cacheValue == null)
                throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");
            var snapshotStream = cacheValue.Value;
            if (snapshotStream == null)
                throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");
            DataSnapshot ds;
            // The using block disposes the cached stream once the snapshot is read, even when
            // deserialization throws.
            using (snapshotStream)
            {
                DiagContext.Runner.TraceInformation($"DataSnapshot load from cache. document ID = {snapshotId}");
                ds = SnapshotSerializer.Load<DataSnapshot>(snapshotStream, default(SnapshotSerializer.Format));
            }
            var sorts = ParseInteractiveSortState(Task.SortState);
            var data = ds.Data;
            // Stored parameters become engine parameters one to one. A snapshot without a
            // parameter array yields an empty array.
            var param = (ds.Parameters ?? Enumerable.Empty<DataParameter>()).Select(p => new EngineDataParameter(p.Name, p.Value)).ToArray();
            var snapshotData = EngineDataProcessor.RebuildResultTree(data, param, DataExecutionContextProvider.Create(Task.ReportId, ReportProvider, AuthToken), sorts);
            var outSnapshotId = Guid.NewGuid().ToString();
            // Each sort gets a new GUID, so repeated sorts create separate cache entries instead
            // of overwriting the source.
            Utils.CacheDataSnapshot(Cache, Policy, stream => SnapshotSerializer.Save(stream, snapshotData, default(SnapshotSerializer.Format), false), outSnapshotId);
            // Format fills {0} with empty text, {1} with the new id and {2} with the literal
            // "{1}". For example, "/r{0}/{1}?page={2}" becomes "/r/<id>?page={1}", which leaves a
            // placeholder for a later format step. ReportName is read from the loaded snapshot's
            // definition.
            return new ExecutorResult
            {
                Uri = string.Format(Task.UrlTemplate, string.Empty, outSnapshotId, "{1}"),
                Metadata = new Dictionary<string, object>
                {
                    { "ReportName", ds.Data.ReportDataDefinition.Name }
                }
            };
        }

        /// <summary>
        /// Resolution order is the _provider field, then an IReportProvider from Get, then a new
        /// ReportLoader for the current auth token. A new loader is created on every access
        /// whenever the first two give null.
        /// </summary>
        public IReportProvider ReportProvider => _provider ?? this.Get<IReportProvider>() ?? new ReportLoader(AuthToken);

        private static T Deserialize<T>(string input, JsonSerializer serializer)
        {
            using (var sr = new StringReader(input))
            using (var jtr = new JsonTextReader(sr))
            {
                return serializer.Deserialize<T>(jtr);
            }
        }

        private class SortItem
        {
            public string Expression { get; set; }
            public SortDirection Direction { get; set; }
        }

        /// <summary>
        /// The expected JSON maps a region number to an object whose property names become the
        /// InteractiveSort keys and whose values carry Expression and Direction, for example
        /// {"2":{"col1":{"Expression":"=Fields!Price.Value"}}}. Each Expression goes through
        /// ExpressionInfo.Parse, and each region's sorts are set together as one array.
        /// </summary>
        private static InteractiveSortState ParseInteractiveSortState(string source)
        {
            var o = Deserialize<Dictionary<int, Dictionary<string, SortItem>>>(source, new JsonSerializer());
            var sorts = new InteractiveSortState();
            foreach (var regionSort in o)
            {
                sorts.Set(regionSort.Key, regionSort.Value.Select(s => new InteractiveSort(ExpressionInfo.Parse(s.Value.Expression), s.Key, s.Value.Direction)).ToArray());
            }
            return sorts;
        }
    }
}
