/*
 * Checks that a connection can be opened from connection details sent with the task, not from a
 * stored data source. It returns success, or a WCF fault when the data source layer reports a
 * DataSourceException.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Implementation;
using System.ServiceModel;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using Newtonsoft.Json;
using ConnectionProperties = GrapeCity.QuaveRen.PageReportModel.ConnectionProperties;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class TestConnectionExecutor : BaseDataSourceExecutor<TestConnectionTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            try
            {
                // Only connect string, provider and integrated security are set; Prompt keeps its
                // default.
                var connectionProperties = new ConnectionProperties
                {
                    ConnectString = Task.ConnectionString,
                    DataProvider = Task.DataProvider,
                    IntegratedSecurity = Task.IntegratedSecurity,
                };
                using (var dataHelper = GetDataSourceHelper(Task.UserContext))
                {
                    // User name and password are passed as null instead of being taken from the
                    // task.
                    dataHelper.TestConnection(connectionProperties, null, null);
                }
                // Nothing is written to the cache; the success result alone is returned.
                return ExecutorResult.Success();
            }
            catch (DataSourceException ex)
            {
                throw new FaultException<System.ServiceModel.ExceptionDetail>(new System.ServiceModel.ExceptionDetail(ex));
            }
        }
    }
}
