/*
 * Validates a data-set query by running it through ExecuteQueryImpl and caching the JSON table it
 * produces. Unless the task is also an ExecuteDataSetQueryTask, that run is schema-only with a
 * limit of 0. The method returns a URI result built from the task's URL template.
 */
using System.IO;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class ValidateQueryExecutor : BaseQueryExecutor<ValidateDataSetQueryTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (ICacheStreamProvider provider = StreamProviderFactory.Create())
            {
                return ValidateAndPopulateQuery(this.Task, provider);
            }
        }

        private ExecutorResult ValidateAndPopulateQuery(ValidateDataSetQueryTask task, ICacheStreamProvider provider)
        {
            string newUrl = string.Empty;
            string cacheSalt = this.CacheSalt;
            using (var cacheStream = provider.Create(cacheSalt, this.MimeType))
            {
                using (var writer = new StreamWriter(cacheStream))
                {
                    // A validation failure surfaces as an exception thrown by ExecuteQueryImpl, so
                    // nothing is written to the stream in that case.
                    writer.Write(JsonConvert.SerializeObject(this.ExecuteQueryImpl(task)));
                }
            }

            return this.UriResult(newUrl, ((DataSetQueryTask)this.Task).UrlTemplate);
        }
    }
}
