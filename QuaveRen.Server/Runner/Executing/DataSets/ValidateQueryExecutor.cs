/*
 * Runs a ValidateDataSetQueryTask through the shared query path and caches the resulting table as
 * JSON under the cache salt, returning a URI result from the task's URL template.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Implementation;
using System.IO;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class ValidateQueryExecutor : BaseQueryExecutor<ValidateDataSetQueryTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (var streamProvider = StreamProviderFactory.Create())
                return ValidateAndPopulateQuery(Task, streamProvider);
        }

        private ExecutorResult ValidateAndPopulateQuery(ValidateDataSetQueryTask task, ICacheStreamProvider provider)
        {
            string documentId = string.Empty;
            var cacheId = CacheSalt;
            using (var stream = provider.Create(cacheId, MimeType))
            using (var writer = new StreamWriter(stream))
            {
                // ExecuteQueryImpl asks for SingleRow with limit 0 here unless the task is also an
                // ExecuteDataSetQueryTask.
                var result = ExecuteQueryImpl(task);
                writer.Write(JsonConvert.SerializeObject(result));
            }

            return UriResult(documentId, Task.UrlTemplate);
        }
    }
}
