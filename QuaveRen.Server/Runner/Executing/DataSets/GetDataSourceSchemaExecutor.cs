/*
 * Reads the schema of a stored data source. The data source is loaded by the task's id, its
 * connection properties are converted, the helper fetches a DataSchema with the task's
 * credentials, and the schema is written as JSON into a cache entry keyed by the cache salt. A
 * DataSourceException from any of these steps is rethrown as a WCF fault.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Implementation;
using System.IO;
using System.ServiceModel;
using GrapeCity.QuaveRen.Extensibility.Data.SchemaModel;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class GetDataSourceSchemaExecutor : BaseDataSourceExecutor<GetDataSourceSchemaTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            try
            {
                using (var streamProvider = StreamProviderFactory.Create())
                    return GetAndPopulateSchema(Task, streamProvider);
            }
            catch (DataSourceException ex)
            {
                throw new FaultException<System.ServiceModel.ExceptionDetail>(new System.ServiceModel.ExceptionDetail(ex));
            }
        }

        private ExecutorResult GetAndPopulateSchema(GetDataSourceSchemaTask task, ICacheStreamProvider provider)
        {
            var documentId = string.Empty;
            var cacheId = CacheSalt;
            var connectionProperties = ConvertConnectionProperties(GetDataSource(new TeslaDb.Common.DocumentId(task.DataSourceId)).ConnectionProperties);
            DataSchema result;
            // The schema is fetched, and the helper disposed, before the cache stream is created,
            // so a failed fetch writes no entry.
            using (var dataHelper = GetDataSourceHelper(task.UserContext))
                result = dataHelper.GetSchema(connectionProperties, task.UserName, task.Password);

            using (var stream = provider.Create(cacheId, MimeType))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(JsonConvert.SerializeObject(result));
            }

            // The document id is empty, so only the URL template locates the result.
            return UriResult(documentId, Task.UrlTemplate);
        }
    }
}
