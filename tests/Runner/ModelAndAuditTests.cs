/*
 * Runs two runner tasks end to end through RunnerHarness.Run and checks what each leaves behind. A
 * GenerateModelTask over the runner_sales unit in PostgreSQL must store a Model document whose id
 * equals the task's PrimaryUrl and whose content names the unit. An AuditDatabaseCleanupTask must
 * delete expired request rows from three audit tables on MariaDB and keep the current ones. Two
 * private helpers run positional SQL and collect the matching request ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Share;
using Xunit;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// Model generation (RelationalProvider) from PostgreSQL into the store, and the cleanup of the
    /// audit database.
    /// </summary>
    public class ModelAndAuditTests
    {
        [Fact]
        public void GeneratedModelIsStored()
        {
            // The model is generated over the runner_sales unit added below, so the shared sales
            // data is set up first.
            DataSetTaskTests.CreateSalesData();
            var harness = RunnerHarness.Instance;
            var task = new GenerateModelTask { Name = "Sales model", Provider = "POSTGRESQL", ConnectionString = DataSetTaskTests.PostgreSql, Author = "tester" };
            task.Units.Add(new Unit("runner_sales"));

            // Run rethrows a failure the runner sends back, so a failed generation ends the test
            // here rather than at a missing document.
            var result = (TaskResult)harness.Run(task);

            using (var session = harness.Store.Box.Store.OpenSession(global::TeslaDb.Common.Users.LocalAdmin))
            {
                // Single fails on zero matches and also when more than one Model named "Sales
                // model" is found in the process-wide store.
                var model = session.GetCollection<Model>().Scan().Single(x => x.Value.Name == "Sales model");
                Assert.Equal(result.PrimaryUrl, model.Value.Id);
                using (var client = harness.Store.Client(harness.AdminToken))
                using (var reader = new System.IO.StreamReader(client.GetContent<Model>(model.Id, null)))
                {
                    Assert.Contains("runner_sales", reader.ReadToEnd());
                }
            }
        }

        private static void Execute(IDbConnection connection, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.Name = "@p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                // The statement runs through ExecuteReader, and the reader is disposed straight
                // away.
                using (command.ExecuteReader()) { }
            }
        }

        /// <summary>
        /// Reads every RequestID in the table and keeps only those among ids, so rows left by other
        /// runs are ignored. The result follows the reader's order, not the order of ids.
        /// </summary>
        private static List<string> Ids(IDbConnection connection, string table, params string[] ids)
        {
            var found = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "select RequestID from " + table;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) found.Add(reader.GetValue(0).ToString());
                }
            }
            return found.Where(ids.Contains).ToList();
        }

        [Fact]
        public void AuditCleanupRemovesExpiredRecords()
        {
            var harness = RunnerHarness.Instance;
            // With ExpiresAfter at 30, the test expects the rows dated 60 days back to be removed
            // and those dated now to be kept.
            harness.Configuration.Set(ConfigurationSection.Auditing, new Dictionary<string, string>
            {
                { "DataProvider", "MYSQL" }, { "ConnectionString", DataSetTaskTests.MariaDb }, { "IsTurnedOn", "true" }, { "ExpiresAfter", "30" }
            });
            // Fresh GUIDs each run keep the assertions apart from rows earlier runs left in the
            // same database.
            string old = Guid.NewGuid().ToString(), fresh = Guid.NewGuid().ToString();
            using (var connection = new RelationalDataSource("audit", "MYSQL", DataSetTaskTests.MariaDb).CreateConnection())
            {
                connection.Open();
                // The audit schema is applied before the inserts, which need the three tables to
                // exist.
                AuditDatabaseSchemaFactory.CreateSchema("MYSQL").Apply(connection);
                foreach (var table in new[] { "RequestInfo", "ServiceRecord" })
                {
                    // Each dated table gets one expired row (60 days old) and one current row.
                    Execute(connection, "insert into " + table + " (RequestID, Date) values (@p0, @p1), (@p2, @p3)", old, DateTime.Now.AddDays(-60), fresh, DateTime.Now);
                }
                // SemanticAttribute rows carry no date here; only their request ids link them to
                // the dated rows, and the old one is still expected to go.
                Execute(connection, "insert into SemanticAttribute (RequestID, Name) values (@p0, 'Amount'), (@p1, 'Amount')", old, fresh);

                var result = (TaskResultBool)harness.Run(new AuditDatabaseCleanupTask());

                Assert.True(result.OperationResult);
                foreach (var table in new[] { "RequestInfo", "ServiceRecord", "SemanticAttribute" })
                {
                    // Of the two ids, only the fresh one may remain in each table.
                    Assert.Equal(new[] { fresh }, Ids(connection, table, old, fresh));
                }
            }
        }
    }
}
