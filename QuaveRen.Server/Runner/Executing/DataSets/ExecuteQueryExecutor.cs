/*
 * Runs an ExecuteDataSetQueryTask and writes the resulting table as JSON into a cache entry keyed
 * by the cache salt, then returns a URI result built from the task's URL template with an empty
 * document id.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Implementation;
using System.IO;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class ExecuteQueryExecutor : BaseQueryExecutor<ExecuteDataSetQueryTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (var streamProvider = StreamProviderFactory.Create())
                return ExecuteAndPopulateQuery(Task, streamProvider);
        }

        private ExecutorResult ExecuteAndPopulateQuery(ExecuteDataSetQueryTask task, ICacheStreamProvider provider)
        {
            string documentId = string.Empty;
            var cacheId = CacheSalt;
            // The cache stream is opened before the query runs; the writer and the stream are
            // disposed together afterward.
            using (var stream = provider.Create(cacheId, MimeType))
            using (var writer = new StreamWriter(stream))
            {
                var result = ExecuteQueryImpl(task);
                writer.Write(JsonConvert.SerializeObject(result));
            }

            return UriResult(documentId, Task.UrlTemplate);
        }
    }
}
