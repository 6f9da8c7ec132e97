/*
 * Removes expired audit records as a runner task. It reads the audit settings from the site and
 * returns success without opening any database when auditing is off or when the provider or
 * connection string is empty. Otherwise it opens a connection and hands a cutoff time to the
 * schema built for that provider.
 */
using System;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Share;

namespace QuaveRen.Server.Runner.Executing
{
    internal sealed class AuditDatabaseCleaner : GenericExecutor<AuditDatabaseCleanupTask>
    {
        protected override ExecutorResult ExecuteImpl()
        {
            var auditConfiguration = new AuditConfiguration(this.Site.Get<IConfiguration>());
            if (!auditConfiguration.IsTurnedOn 
                || string.IsNullOrEmpty(auditConfiguration.DataProvider)
                || string.IsNullOrEmpty(auditConfiguration.ConnectionString))
            {
                return ExecutorResult.Success();
            }
            var dataSource = new RelationalDataSource("audit", auditConfiguration.DataProvider, auditConfiguration.ConnectionString);
            using (var connection = dataSource.CreateConnection())
            {
                connection.Open();
                var schema = Share.AuditDatabaseSchemaFactory.CreateSchema(auditConfiguration.DataProvider);
                // ExpiresAfter is a number of days. With a value of 30, the cutoff is the current
                // local time minus 30 days.
                schema.Cleanup(connection, DateTime.Now.Subtract(new TimeSpan(auditConfiguration.ExpiresAfter, 0, 0, 0)));
                connection.Close();
            }
            return ExecutorResult.Success();
        }
    }
}
