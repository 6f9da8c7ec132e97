/*
 * Checks whether a connection can be opened for a given data provider name, connection string and
 * integrated security flag. The result is returned as a TaskResultBool; failures, including
 * exceptions, come back as false with a message instead of being thrown.
 */
using System;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using GrapeCity.BI.Data.DataProviders;
using QuaveRen.Server.Implementation;
using System.Linq;

namespace QuaveRen.Server.Runner.Executing
{
    internal sealed class TestConnectionExecutor : Executor
    {
        public TaskResultBool TestConnection(TestConnectionTask task)
        {
            try
            {
                // Only data providers listed in the default reporting configuration can be
                // resolved; an unknown name yields a null factory.
                var factory = DataProviderFactories.GetFactory(task.DataProvider, new ReportingConfiguration(new DefaultConfigurationProvider()).DataProviders.ToArray());
                if (factory == null)
                    return new TaskResultBool() { OperationResult = false, ErrorMessage = "Unknown DataProvider" };

                using (IDbConnection connection = factory.CreateConnection())
                {
                    connection.ConnectionString = task.ConnectionString;
                    // The integrated security flag is applied only when the connection implements
                    // IDbConnectionExtension; otherwise it is ignored.
                    var extensions = connection as IDbConnectionExtension;
                    if (extensions != null)
                        extensions.IntegratedSecurity = task.IntegratedSecurity;
                    // Success means Open returned without throwing; the connection is closed
                    // straight away.
                    connection.Open();
                    connection.Close();
                }
                return new TaskResultBool() { OperationResult = true };
            }
            catch (Exception ex)
            {
                return new TaskResultBool() { OperationResult = false, ErrorMessage = ex.Message };
            }
        }
    }
}
