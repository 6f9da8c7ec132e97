/*
 * Retrieves the schema of a stored data source and caches it as JSON for the caller. The data
 * source is looked up by the task's id, and its connection properties are converted for the data
 * source helper. The helper then reads the schema with the task's user name and password, and the
 * result is serialized into a cache stream under the executor's salt and MIME type.
 */
using System.IO;
using System.ServiceModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using Newtonsoft.Json;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class GetDataSourceSchemaExecutor : BaseDataSourceExecutor<GetDataSourceSchemaTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            try
            {
                using (ICacheStreamProvider provider = StreamProviderFactory.Create())
                {
                    return GetAndPopulateSchema(this.Task, provider);
                }
            }
            catch (DataSourceException ex)
            {
                // Only a DataSourceException becomes a service fault; other exceptions leave this
                // method unchanged.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
            }
        }

        private ExecutorResult GetAndPopulateSchema(GetDataSourceSchemaTask task, ICacheStreamProvider provider)
        {
            string newUrl = string.Empty;
            string cacheSalt = this.CacheSalt;
            var dataSource = this.GetDataSource(new DocumentId(task.DataSourceId));
            var properties = ConvertConnectionProperties(dataSource.ConnectionProperties);
            GrapeCity.QuaveRen.Extensibility.Data.SchemaModel.DataSchema schemaModel;
            using (var helper = GetDataSourceHelper(task.UserContext))
            {
                // The helper is disposed as soon as the schema is read, before anything is written
                // to the cache.
                schemaModel = helper.GetSchema(properties, task.UserName, task.Password);
            }

            using (var cacheStream = provider.Create(cacheSalt, this.MimeType))
            {
                using (var writer = new StreamWriter(cacheStream))
                {
                    writer.Write(JsonConvert.SerializeObject(schemaModel));
                }
            }

            return this.UriResult(newUrl, this.Task.UrlTemplate);
        }
    }
}
