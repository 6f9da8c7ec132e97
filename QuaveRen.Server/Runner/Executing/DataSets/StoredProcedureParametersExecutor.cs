/*
 * Looks up the parameters of a stored procedure query. The task is parsed through QueryProperties
 * like any query task, and the helper returns its IDataParameter list. That list is serialized as
 * JSON into a cache entry keyed by the cache salt before a URI result is returned.
 * DataSourceException is rethrown as a WCF fault.
 */
using System.Collections.Generic;
using System.ServiceModel;
using QuaveRen.Server.Runner.Caching;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using Newtonsoft.Json;
using StoredProceduresTask = QuaveRen.Server.Implementation.StoredProcedureParametersTask;
using DataSetQueryTask = QuaveRen.Server.Implementation.DataSetQueryTask;
using ExecutorResult = QuaveRen.Server.Runner.Executing.ExecutorResult;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class StoredProcedureParametersExecutor : BaseQueryExecutor<StoredProceduresTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using (var streamProvider = StreamProviderFactory.Create())
                return GetStoredProcedureParameters(Task, streamProvider);
        }

        private ExecutorResult GetStoredProcedureParameters(StoredProceduresTask task, ICacheStreamProvider provider)
        {
            var documentId = string.Empty;
            var cacheId = CacheSalt;

            // The cache stream is opened first, and the lookup runs inside it.
            using (var stream = provider.Create(cacheId, MimeType))
            using (var writer = new System.IO.StreamWriter(stream))
            {
                var result = GetStoredProcedureParameters(task);
                writer.Write(JsonConvert.SerializeObject(result));
            }

            return UriResult(documentId, Task.UrlTemplate);
        }

        /// <summary>
        /// Takes the base DataSetQueryTask type, so it resolves apart from the overload above that
        /// takes a stream provider.
        /// </summary>
        private IEnumerable<IDataParameter> GetStoredProcedureParameters(DataSetQueryTask task)
        {
            // Parsing runs outside the try, so ArgumentException and DocumentNotFoundException
            // from bad input reach the caller unwrapped.
            var properties = new QueryProperties(task, this);
            try
            {
                using (var dataHelper = GetDataSourceHelper(task.UserContext))
                {
                    // The returned sequence is serialized by the caller after the helper has been
                    // disposed.
                    return dataHelper.GetStoredProcedureParameters(
                        properties.ConnectionProperties,
                        properties.Query,
                        task.UserName,
                        task.Password
                        );
                }
            }
            catch (DataSourceException ex)
            {
                throw new FaultException<System.ServiceModel.ExceptionDetail>(new System.ServiceModel.ExceptionDetail(ex));
            }
        }
    }
}
