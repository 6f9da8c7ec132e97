/*
 * Runs a data-set query with the task's row limit and writes the resulting table as JSON into a
 * new cache stream. It then returns a URI result built from an empty string and the task's URL
 * template.
 */
using System.IO;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class ExecuteQueryExecutor : BaseQueryExecutor<ExecuteDataSetQueryTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (ICacheStreamProvider provider = StreamProviderFactory.Create())
            {
                return ExecuteAndPopulateQuery(this.Task, provider);
            }
        }


        private ExecutorResult ExecuteAndPopulateQuery(ExecuteDataSetQueryTask task, ICacheStreamProvider provider)
        {
            string newUrl = string.Empty;
            string cacheSalt = this.CacheSalt;
            using (var cacheStream = provider.Create(cacheSalt, this.MimeType))
            {
                // Disposing the writer before the cache stream flushes the whole JSON text into
                // the stream before it is closed.
                using (var writer = new StreamWriter(cacheStream))
                {
                    writer.Write(JsonConvert.SerializeObject(this.ExecuteQueryImpl(task)));
                }
            }

            return this.UriResult(newUrl, ((DataSetQueryTask)this.Task).UrlTemplate);
        }
    }
}
