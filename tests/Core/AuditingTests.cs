/*
 * Writes audit records through AuditingService into a PostgreSQL database and reads the rows back
 * with raw SQL. CreateService makes sure the OperationInfo, ServiceRecord and SemanticAttribute
 * tables exist, saves an AuditConfiguration into a MemoryConfiguration and builds the service from
 * that configuration. The tests treat writes as possibly delayed: they poll with WaitFor before
 * asserting. Each record carries a fresh Guid as its request id, so rows from earlier runs and
 * other tests never match the queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using Xunit;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// Audit records written to the audit database of the audit configuration: PostgreSQL on
    /// 127.0.0.1:54329 (tests/services), through the POSTGRESQL data provider.
    /// </summary>
    public class AuditingTests
    {
        private const string Provider = "POSTGRESQL";
        private const string ConnectionString = "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=quaveren";

        /// <summary>
        /// Runs a statement that returns no rows. The reader is opened and disposed at once, only
        /// to execute the command.
        /// </summary>
        private static void Execute(string sql)
        {
            using (var connection = new DbConnectionFactory().Create(ConnectionString, Provider))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (command.ExecuteReader()) { }
                }
            }
        }

        /// <summary>
        /// Returns each row as an object array in column order, so a whole row can be compared with
        /// one Assert.Equal.
        /// </summary>
        private static List<object[]> Query(string sql)
        {
            var rows = new List<object[]>();
            using (var connection = new DbConnectionFactory().Create(ConnectionString, Provider))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (var i = 0; i < row.Length; i++) row[i] = reader.GetValue(i);
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Re-queries every 100 ms until at least count rows exist or 20 seconds pass. It returns
        /// the last result even when short, so the caller's Single assertion reports the failure.
        /// </summary>
        private static List<object[]> WaitFor(string sql, int count)
        {
            var watch = Stopwatch.StartNew();
            List<object[]> rows;
            while ((rows = Query(sql)).Count < count && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(100);
            }
            return rows;
        }

        private static AuditingService CreateService(bool turnedOn)
        {
            // CREATE TABLE IF NOT EXISTS keeps repeated calls harmless. The column names are the
            // ones the queries below read.
            Execute("CREATE TABLE IF NOT EXISTS \"OperationInfo\" (\"RequestID\" text, \"Date\" timestamp, \"ActionType\" text, \"Details\" text, " +
                    "\"Parameters\" text, \"RenderingFormat\" text, \"ResourceType\" text, \"ResourceID\" text, \"ResourceName\" text, " +
                    "\"ModelVersion\" text, \"ModelID\" text, \"ModelName\" text)");
            Execute("CREATE TABLE IF NOT EXISTS \"ServiceRecord\" (\"RequestID\" text, \"Date\" timestamp, \"ActionType\" text, \"Details\" text, \"RequestSource\" text, \"User\" text)");
            Execute("CREATE TABLE IF NOT EXISTS \"SemanticAttribute\" (\"RequestID\" text, \"Name\" text, \"EntityName\" text)");

            var configuration = new MemoryConfiguration();
            // Save writes the audit settings into the in-memory configuration, and the service
            // reads them from there, including whether auditing is on.
            new AuditConfiguration(configuration) { DataProvider = Provider, ConnectionString = ConnectionString, IsTurnedOn = turnedOn }.Save();
            return new AuditingService(configuration);
        }

        [Fact]
        public void AuditingServiceWritesTheRecordIntoTheAuditDatabase()
        {
            var service = CreateService(true);
            var id = Guid.NewGuid().ToString();
            service.Log(new AuditRecord
            {
                Id = id,
                OperationContext = new UserOperationContext
                {
                    ActionType = AuditActionType.Rendering,
                    OperationInfo = new RenderingOperationInfo
                    {
                        Parameters = "Region=EU;",
                        RenderingFormat = "PDF",
                        SemanticAttributes = new[] { new AuditAttributeInfo { Name = "Amount", EntityName = "Orders" } }
                    },
                    ResourceInfo = new ReportResourceInfo
                    {
                        ResourceId = "r1", ResourceName = "Sales",
                        RelatedModel = new ModelResourceInfo { ResourceId = "m1", ResourceName = "Shop", ModelVersion = "3" }
                    }
                }
            });

            // Waits for the attribute row first. The OperationInfo row is then read once, on the
            // expectation that it is present by the time the attribute row is.
            var attributes = WaitFor("SELECT \"Name\", \"EntityName\" FROM \"SemanticAttribute\" WHERE \"RequestID\" = '" + id + "'", 1);
            var row = Assert.Single(Query("SELECT \"ActionType\", \"RenderingFormat\", \"Parameters\", \"ResourceType\", \"ResourceName\", \"ModelID\", \"ModelVersion\" FROM \"OperationInfo\" WHERE \"RequestID\" = '" + id + "'"));
            // ResourceType Report comes from the resource being a ReportResourceInfo. ModelID and
            // ModelVersion come from its related model, not from the report itself.
            Assert.Equal(new object[] { "Rendering", "PDF", "Region=EU;", "Report", "Sales", "m1", "3" }, row);
            Assert.Equal(new object[] { "Amount", "Orders" }, Assert.Single(attributes));

            // A print whose context and printing info both carry details is still written.
            var printed = Guid.NewGuid().ToString();
            // The context and the printing info both carry Details. The stored Details must be the
            // context's value.
            service.Log(new AuditRecord { Id = printed, OperationContext = new UserOperationContext { ActionType = AuditActionType.Printing, Details = "job", OperationInfo = new PrintingOperationInfo { Details = "printer" } } });
            Assert.Equal(new object[] { "Printing", "job" }, Assert.Single(WaitFor("SELECT \"ActionType\", \"Details\" FROM \"OperationInfo\" WHERE \"RequestID\" = '" + printed + "'", 1)));
        }

        [Fact]
        public void RecordsAreWrittenOnlyWhenAuditingIsOnAndTheyHaveAnId()
        {
            // A service with auditing off and one with it on share the same database, so both can
            // be checked through the same tables.
            var off = CreateService(false);
            var on = CreateService(true);
            var skipped = Guid.NewGuid().ToString();
            var written = Guid.NewGuid().ToString();
            off.Log(new AuditRecord { Id = skipped, OperationContext = new ServiceOperationContext { ActionType = AuditActionType.Logon, User = "anna" } });
            // A record with a null id is expected to be dropped even though auditing is on.
            on.Log(new AuditRecord { Id = null, OperationContext = new ServiceOperationContext { ActionType = AuditActionType.Logon, User = "bert" } });
            on.Log(new AuditRecord { Id = written, OperationContext = new ServiceOperationContext { ActionType = AuditActionType.Logoff, User = "carl", RequestSource = AuditRequestSource.AdminSite } });

            var row = Assert.Single(WaitFor("SELECT \"User\", \"RequestSource\", \"ActionType\" FROM \"ServiceRecord\" WHERE \"RequestID\" = '" + written + "'", 1));
            Assert.Equal(new object[] { "carl", "AdminSite", "Logoff" }, row);
            // Neither the record logged while off nor the id-less one may appear. The latter has
            // no id, so it is looked for by its user.
            Assert.Empty(Query("SELECT 1 FROM \"ServiceRecord\" WHERE \"RequestID\" = '" + skipped + "' OR \"User\" = 'bert'"));
        }
    }
}
