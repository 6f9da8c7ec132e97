/*
 * Fetches the column schema of a data set query, writes it as JSON into a cache stream keyed by
 * the cache salt, and returns a URI result built from the task's URL template.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using GrapeCity.QuaveRen.Extensibility.Data;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class GetQuerySchemaExecutor : BaseQueryExecutor<GetDataSetQuerySchemaTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            using( var resourceStreams = StreamProviderFactory.Create() )
            {
                return GetQuerySchema( Task, resourceStreams );
            }
        }

        private ExecutorResult GetQuerySchema( GetDataSetQuerySchemaTask task, ICacheStreamProvider provider )
        {
            var url = string.Empty;
            string cacheId = CacheSalt;
            // Disposing the writer flushes the JSON into the cache stream before the result is
            // built.
            using( Stream resultStream = provider.Create( cacheId, MimeType ) )
            using( var writer = new StreamWriter( resultStream ) )
            {
                writer.Write( JsonConvert.SerializeObject( GetQuerySchema( task ) ) );
            }
            return UriResult( url, Task.UrlTemplate );
        }

        private IEnumerable<DataColumn> GetQuerySchema( DataSetQueryTask task )
        {
            var properties = new QueryProperties( task, this );
            try
            {
                // The data source helper is disposed once the schema is fetched; a data source
                // error is rethrown as a fault that carries its details to the service caller.
                using( var dataSource = GetDataSourceHelper( task.UserContext ) )
                {
                    return dataSource.GetQuerySchema( properties.ConnectionProperties, properties.Query, task.UserName, task.Password );
                }
            }
            catch( GrapeCity.QuaveRen.ReportsCore.Tools.DataSourceException e )
            {
                throw new FaultException<ExceptionDetail>( new ExceptionDetail( e ) );
            }
        }
    }
}
