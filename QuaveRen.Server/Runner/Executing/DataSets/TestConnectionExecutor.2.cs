/*
 * Checks that a connection can be opened using settings supplied directly on the task, such as the
 * connection string, provider and integrated security flag, rather than a stored data source.
 * Reaching Success means the helper raised no exception, and no user name or password is passed.
 */
using System.ServiceModel;
using QuaveRen.Server.Implementation;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Tools;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal sealed class TestConnectionExecutor : BaseDataSourceExecutor<TestConnectionTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            try
            {
                var properties = new ConnectionProperties
                {
                    ConnectString = Task.ConnectionString,
                    DataProvider = Task.DataProvider,
                    IntegratedSecurity = Task.IntegratedSecurity
                };
                using (var helper = GetDataSourceHelper(Task.UserContext))
                {
                    helper.TestConnection(properties, null, null);
                }

                return ExecutorResult.Success();
            }
            catch (DataSourceException ex)
            {
                // A failed connection, reported as a DataSourceException, goes back to the client
                // as a fault.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
            }
        }
    }
}
