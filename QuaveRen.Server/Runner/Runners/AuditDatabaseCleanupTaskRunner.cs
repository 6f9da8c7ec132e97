/*
 * Deletes expired audit data as a background task. Cleanup runs only when auditing is on and both
 * the data provider and the connection string are non-empty. In that case a pooled
 * AuditDatabaseCleaner is given the configured expiry and then returned to the pool.
 */
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Runner.Runners
{
    internal class AuditDatabaseCleanupTaskRunner : BackgroundRunner
    {
        public AuditDatabaseCleanupTaskRunner(IServiceProvider site, string cacheSalt, ITask task)
            : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
            var auditConfiguration = new AuditConfiguration(Site.Get<IConfiguration>());
            if (auditConfiguration.IsTurnedOn && !string.IsNullOrEmpty(auditConfiguration.DataProvider) && !string.IsNullOrEmpty(auditConfiguration.ConnectionString))
            {
                var cleaner = ExecutorPool.FetchExecutor<AuditDatabaseCleaner>();
                cleaner.Cleanup(auditConfiguration.DataProvider, auditConfiguration.ConnectionString, auditConfiguration.ExpiresAfter);
                ExecutorPool.ReleaseExecutor<AuditDatabaseCleaner>(cleaner);
            }

            // An empty result is returned whether or not cleanup ran, so a skipped cleanup still
            // counts as completed.
            return new TaskResult();
        }
    }
}
