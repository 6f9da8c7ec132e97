/*
 * Runs the designers' data-set tasks through RunnerHarness against a PostgreSQL and a MariaDB
 * database. CreateSalesData gives both databases the same three-row table and a total routine, and
 * registers one shared data source for each. It does this once per run: a static flag is checked
 * under a lock, and AgentHostTests calls it too. RunCached runs a task whose result goes into the
 * harness's cache and returns the cached text. The tests then look for rows, columns or parameter
 * names in that text.
 */
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Servicing;
using Xunit;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The data-set tasks of the designers, run by the runner against PostgreSQL and MariaDB on
    /// 127.0.0.1 (tests/services); shared data sources are read from the store.
    /// </summary>
    public class DataSetTaskTests
    {
        /// <summary>
        /// Fixed ports; the tests need these databases to be listening on 127.0.0.1.
        /// </summary>
        internal const string PostgreSql = "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=quaveren";
        internal const string MariaDb = "Server=127.0.0.1;Port=33069;User Id=quaveren;Password=quaveren;Database=quaveren";

        private static readonly object Sync = new object();
        /// <summary>
        /// Set only after every statement and both data sources have succeeded. An exception leaves
        /// it false, so the next call tries the whole setup again.
        /// </summary>
        private static bool _created;

        /// <summary>
        /// The sales table of both databases, a total procedure of each, and their shared data
        /// sources "pg-sales" and "maria-sales".
        /// </summary>
        internal static void CreateSalesData()
        {
            lock (Sync)
            {
                if (_created) return;
                // Dropping the table first means every run starts from the same three rows. As an
                // example, runner_total(30) adds North and South: 10 + 25 = 35.
                Execute("POSTGRESQL", PostgreSql,
                    "drop table if exists runner_sales",
                    "create table runner_sales (region varchar(20), amount int)",
                    "insert into runner_sales values ('North', 10), ('South', 25), ('East', 40)",
                    "create or replace function runner_total(max int) returns bigint as 'select sum(amount) from runner_sales where amount <= max' language sql");
                // The procedure is dropped before it is created, so a rerun replaces it.
                Execute("MYSQL", MariaDb,
                    "drop table if exists runner_sales",
                    "create table runner_sales (region varchar(20), amount int)",
                    "insert into runner_sales values ('North', 10), ('South', 25), ('East', 40)",
                    "drop procedure if exists runner_total",
                    "create procedure runner_total(in max int) select sum(amount) from runner_sales where amount <= max");
                // These names are what the queries' JSON gives as DataSourceName.
                var harness = RunnerHarness.Instance;
                harness.Add(new DataSource { Name = "pg-sales", ConnectionProperties = new ConnectionProperties { DataProvider = "POSTGRESQL", ConnectString = PostgreSql } });
                harness.Add(new DataSource { Name = "maria-sales", ConnectionProperties = new ConnectionProperties { DataProvider = "MYSQL", ConnectString = MariaDb } });
                _created = true;
            }
        }

        /// <summary>
        /// Every statement goes through ExecuteReader, DDL included; the reader is disposed at once
        /// and any rows are ignored.
        /// </summary>
        private static void Execute(string provider, string connectionString, params string[] statements)
        {
            using (var connection = new DbConnectionFactory().Create(connectionString, provider))
            {
                connection.Open();
                foreach (var sql in statements)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        using (command.ExecuteReader()) { }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the sales data first. It sets the same UserContext and UrlTemplate on every task
        /// and reads the cached text back by the result's PrimaryUrl.
        /// </summary>
        private static string RunCached(DataSetQueryTask task)
        {
            CreateSalesData();
            task.UserContext = "";
            task.UrlTemplate = "{1}";
            var result = (TaskResult)RunnerHarness.Instance.Run(task);
            return RunnerHarness.Instance.ReadCached(result.PrimaryUrl);
        }

        [Theory]
        [InlineData("POSTGRESQL", PostgreSql)]
        [InlineData("MYSQL", MariaDb)]
        public void TestConnectionSucceeds(string provider, string connectionString)
        {
            // The task answers with a bool result; ErrorMessage becomes the message if the
            // assertion fails.
            var result = (TaskResultBool)RunnerHarness.Instance.Run(new TestConnectionTask { DataProvider = provider, ConnectionString = connectionString, UserContext = "" });

            Assert.True(result.OperationResult, result.ErrorMessage);
        }

        /// <summary>
        /// The parameter's value is the string "15". The PostgreSQL query casts it with ::int, and
        /// both return South (25) and East (40) but not North (10).
        /// </summary>
        [Theory]
        [InlineData("pg-sales", "select region, amount from runner_sales where amount > @min::int order by amount")]
        [InlineData("maria-sales", "select region, amount from runner_sales where amount > @min order by amount")]
        public void ExecuteQueryGivesTheRows(string dataSource, string sql)
        {
            var json = RunCached(new ExecuteDataSetQueryTask
            {
                Query = "{\"DataSourceName\":\"" + dataSource + "\",\"CommandText\":\"" + sql + "\"}",
                Parameters = "[{\"ParameterName\":\"min\",\"Value\":\"15\"}]"
            });

            // The runner's JSON gives the amount as a quoted string next to the region.
            Assert.Contains("\"South\",\"25\"", json);
            Assert.Contains("\"East\",\"40\"", json);
            Assert.DoesNotContain("North", json);
        }

        [Fact]
        public void QuerySchemaListsTheColumns()
        {
            var json = RunCached(new GetDataSetQuerySchemaTask { Query = "{\"DataSourceName\":\"pg-sales\",\"CommandText\":\"select region, amount from runner_sales\"}" });

            Assert.Contains("\"region\"", json);
            Assert.Contains("\"amount\"", json);
        }

        [Fact]
        public void ValidateQueryRunsItForOneRow()
        {
            // Ordered by amount, the single row is North (10), so South must be absent.
            var json = RunCached(new ValidateDataSetQueryTask { Query = "{\"DataSourceName\":\"maria-sales\",\"CommandText\":\"select region from runner_sales order by amount\"}" });

            Assert.Contains("North", json);
            Assert.DoesNotContain("South", json);
        }

        [Fact]
        public void StoredProcedureParametersAreDerived()
        {
            // CommandType StoredProcedure makes the task derive runner_total's parameters; "max"
            // is its only one.
            var json = RunCached(new StoredProcedureParametersTask { Query = "{\"DataSourceName\":\"maria-sales\",\"CommandText\":\"runner_total\",\"CommandType\":\"StoredProcedure\"}" });

            Assert.Contains("max", json);
        }

        [Fact]
        public void DataSourceSchemaListsTheTables()
        {
            CreateSalesData();
            var harness = RunnerHarness.Instance;
            // Add returns the new source's id, which the schema task takes in place of a name.
            var id = harness.Add(new DataSource { Name = "pg-schema", ConnectionProperties = new ConnectionProperties { DataProvider = "POSTGRESQL", ConnectString = PostgreSql } });

            // Not run through RunCached, so UserContext and the "{1}" template are set here.
            var result = (TaskResult)harness.Run(new GetDataSourceSchemaTask { DataSourceId = id, UserContext = "", UrlTemplate = "{1}" });

            Assert.Contains("runner_sales", harness.ReadCached(result.PrimaryUrl));
        }
    }
}
