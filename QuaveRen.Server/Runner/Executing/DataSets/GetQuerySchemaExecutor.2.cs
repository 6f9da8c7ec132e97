/*
 * Returns the column schema of a data-set query without running it for data. QueryProperties
 * parses the task's JSON query and parameters and resolves the stored data source. The helper's
 * column list is then serialized into a cache stream, and a URI result is built from the task's
 * URL template.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class GetQuerySchemaExecutor : BaseQueryExecutor<GetDataSetQuerySchemaTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (ICacheStreamProvider provider = StreamProviderFactory.Create())
            {
                return GetQuerySchema(Task, provider);
            }
        }

        private ExecutorResult GetQuerySchema(GetDataSetQuerySchemaTask task, ICacheStreamProvider provider)
        {
            string newUrl = string.Empty;
            string cacheSalt = CacheSalt;
            using (var cacheStream = provider.Create(cacheSalt, MimeType))
            {
                using (var writer = new StreamWriter(cacheStream))
                {
                    writer.Write(JsonConvert.SerializeObject(GetQuerySchema(task)));
                }
            }

            // The cast works because the task is already passed to the DataSetQueryTask overload
            // of GetQuerySchema.
            return UriResult(newUrl, ((DataSetQueryTask) Task).UrlTemplate);
        }

        private IEnumerable<DataColumn> GetQuerySchema(DataSetQueryTask task)
        {
            // Built outside the try, so a malformed query or parameters surface as
            // ArgumentException rather than as a fault.
            var queryProperties = new QueryProperties(task, this);
            try
            {
                using (var helper = GetDataSourceHelper(task.UserContext))
                {
                    return helper.GetQuerySchema(
                        queryProperties.ConnectionProperties,
                        queryProperties.Query, task.UserName, task.Password);
                }
            }
            catch (DataSourceException ex)
            {
                // Only data source errors raised while reading the schema are wrapped for the
                // service client.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
            }
        }
    }
}
