/*
 * Looks up the parameters of the stored procedure named by a data-set query and caches them as
 * JSON. The query and its parameters are parsed through QueryProperties, the helper is asked for
 * the procedure's parameters with the task's credentials, and the list is written to a cache
 * stream. The result points at the task's URL template.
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
    internal sealed class StoredProcedureParametersExecutor : BaseQueryExecutor<StoredProcedureParametersTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (ICacheStreamProvider provider = StreamProviderFactory.Create())
            {
                return GetStoredProcedureParameters(Task, provider);
            }
        }

        private ExecutorResult GetStoredProcedureParameters(StoredProcedureParametersTask task, ICacheStreamProvider provider)
        {
            string newUrl = string.Empty;
            string cacheSalt = CacheSalt;
            using (var cacheStream = provider.Create(cacheSalt, MimeType))
            {
                using (var writer = new StreamWriter(cacheStream))
                {
                    // The overload taking a DataSetQueryTask does the lookup; this one only
                    // serializes its result into the cache stream.
                    writer.Write(JsonConvert.SerializeObject(GetStoredProcedureParameters(task)));
                }
            }

            return UriResult(newUrl, ((DataSetQueryTask)Task).UrlTemplate);
        }

        private IEnumerable<IDataParameter> GetStoredProcedureParameters(DataSetQueryTask task)
        {
            // Parse errors in the query or parameters are thrown from here as ArgumentException,
            // before the try below.
            var queryProperties = new QueryProperties(task, this);
            try
            {
                using (var helper = GetDataSourceHelper(task.UserContext))
                {
                    return helper.GetStoredProcedureParameters(
                        queryProperties.ConnectionProperties,
                        queryProperties.Query, task.UserName, task.Password);
                }
            }
            catch (DataSourceException ex)
            {
                // A DataSourceException from the helper is turned into a service fault carrying
                // its details.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
            }
        }
    }
}
