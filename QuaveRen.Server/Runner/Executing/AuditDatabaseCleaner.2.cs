/*
 * Deletes expired audit records. It does nothing when auditing is off or when the data provider or
 * connection string is empty. Otherwise it opens a connection to the audit store and asks a
 * provider-specific schema to remove entries older than the retention period.
 */
using System;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.Server.Share;

namespace QuaveRen.Server.Runner.Executing
{
  internal sealed class AuditDatabaseCleaner : GenericExecutor<AuditDatabaseCleanupTask>
  {
    protected override ExecutorResult ExecuteImpl()
    {
      var auditing = new AuditConfiguration(Site.Get<IConfiguration>());
      if (auditing.IsTurnedOn == false || string.IsNullOrEmpty(auditing.DataProvider) || string.IsNullOrEmpty(auditing.ConnectionString))
      {
        return ExecutorResult.Success();
      }
      var dataSource = new RelationalDataSource("audit", auditing.DataProvider, auditing.ConnectionString);
      using (var connection = dataSource.CreateConnection())
      {
        connection.Open();
        var schema = AuditDatabaseSchemaFactory.CreateSchema(auditing.DataProvider);
        // ExpiresAfter counts whole days in local time. For example, with 30 the cutoff is the
        // current time minus 30 days.
        schema.Cleanup(connection, DateTime.Now.Subtract(new TimeSpan(auditing.ExpiresAfter, 0, 0, 0)));
        connection.Close();
      }
      return ExecutorResult.Success();
    }
  }
}
