using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using QuaveRen.Server;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Distributing;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.DataSets;
using QuaveRen.Server.Scheduling;
using QuaveRen.Tests.Core;
using Xunit;
using Expiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The rules the runner's jobs rest on: names and existing files of the file-share
    /// distribution, the expiry of cached results, the pool of sandboxed executors.
    /// </summary>
    public class RunnerRulesTests
    {
        private static ResourceInfo Cached(string text, string reportName, params ReportParameter[] parameters)
        {
            var key = Guid.NewGuid().ToString("N") + "\\report";
            RunnerHarness.Instance.Cache.Insert(key, CacheItemPriority.Normal, new Expiration(null, TimeSpan.FromMinutes(5)),
                new CacheValueStream("text/csv", Encoding.UTF8.GetBytes(text)));
            return new ResourceInfo("report.csv", "text/csv", "report.csv?Salt=x&Name=report.csv", key)
            {
                Metadata =
                {
                    { ResourceInfoMetadataKey.ReportName, reportName },
                    { ResourceInfoMetadataKey.ExecutionTime, new DateTime(2024, 5, 17, 10, 30, 0) },
                    { ResourceInfoMetadataKey.Parameters, parameters.ToList() }
                }
            };
        }

        private static void Distribute(string share, TaskFileShareDistributiveMethod method, ResourceInfo resource)
        {
            method.Path = share;
            new FileShareDistributor(method, RunnerHarness.Instance.Cache, RunnerHarness.Instance.Auditing).Execute(new[] { resource });
        }

        private static string[] Files(string share) => Directory.GetFiles(share).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        [Fact]
        public void FileShareNamesFollowTheTemplateAndTheExtensionRule()
        {
            var share = CoreTestHelpers.TempDirectory();
            var region = new ReportParameter("Region", new[] { "North/East" });

            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "&ReportName-&{ExecutionTime:yyyyMMdd}-?Region", ExtensionBehavior = FileExtensionBehavior.AddOriginal }, Cached("1", "Sales", region));
            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "plain" }, Cached("2", "Sales"));
            Distribute(share, new TaskFileShareDistributiveMethod { ExtensionBehavior = FileExtensionBehavior.AddOriginal }, Cached("3", "Totals"));

            Assert.Equal(new[] { "Sales-20240517-North_East.csv", "Totals.csv", "plain" }, Files(share));
            Assert.Equal("1", File.ReadAllText(Path.Combine(share, "Sales-20240517-North_East.csv")));
        }

        [Fact]
        public void ExistingFilesAreNumberedOrOverwritten()
        {
            var share = CoreTestHelpers.TempDirectory();
            foreach (var text in new[] { "a", "b", "c" })
            {
                Distribute(share, new TaskFileShareDistributiveMethod { FileName = "s", ExtensionBehavior = FileExtensionBehavior.AddOriginal, ExistingBehavior = ExistingFileBehavior.AddNumberToFileName }, Cached(text, "S"));
                Distribute(share, new TaskFileShareDistributiveMethod { FileName = "o", ExistingBehavior = ExistingFileBehavior.Overwrite }, Cached(text, "O"));
            }

            Assert.Equal(new[] { "o", "s (1).csv", "s (2).csv", "s.csv" }, Files(share));
            Assert.Equal("c", File.ReadAllText(Path.Combine(share, "s (2).csv")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(share, "o")));
        }

        [Fact]
        public void AMissingShareIsReportedAsNotAccessible()
        {
            var missing = Path.Combine(CoreTestHelpers.TempDirectory(), "gone");

            var error = Assert.Throws<InformationException>(() => Distribute(missing, new TaskFileShareDistributiveMethod(), Cached("x", "Sales")));

            Assert.Contains(missing, error.Message);
        }

        [Fact]
        public void ResultsKeepThePolicyExpirationOrAnHour()
        {
            DataSetTaskTests.CreateSalesData();
            var harness = RunnerHarness.Instance;
            Func<TaskPolicy, IExpiration> run = policy =>
            {
                var task = new ExecuteDataSetQueryTask { Query = "{\"DataSourceName\":\"pg-sales\",\"CommandText\":\"select 1\"}", UserContext = "", UrlTemplate = "{1}" };
                var key = ((TaskResult)harness.Run(task, policy)).PrimaryUrl;
                return harness.Registry.Keys[key];
            };

            Assert.Equal(TimeSpan.FromMinutes(7), run(new TaskPolicy(new TaskCachePolicy(new Expiration(null, TimeSpan.FromMinutes(7))), null)).Sliding);
            var absolute = run(null).Absolute.ToUniversalTime();
            Assert.InRange(absolute, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        }

        [Fact]
        public void ExpiredResultsAreDroppedAndUnregistered()
        {
            var harness = RunnerHarness.Instance;
            var key = "expiring-" + Guid.NewGuid().ToString("N");
            harness.Cache.Insert(key, CacheItemPriority.Normal, new Expiration(DateTime.UtcNow.AddSeconds(1), null), new CacheValueStream("text/plain", new byte[] { 1 }));
            Assert.NotNull(harness.Cache.Get(key));

            for (var i = 0; i < 300 && harness.Cache.Get(key) != null; i++) Thread.Sleep(100);

            Assert.Null(harness.Cache.Get(key));
            Assert.False(harness.Registry.Keys.ContainsKey(key));
        }

        [Fact]
        public void ExecutorsRunSandboxedAndAreReusedOnlyWhenFree()
        {
            Assert.NotNull(RunnerHarness.Instance);
            var first = ExecutorPool.FetchExecutor<TestConnectionExecutor>();
            var second = ExecutorPool.FetchExecutor<TestConnectionExecutor>();
            var special = ExecutorPool.FetchExecutor<TestConnectionExecutor>(new ExecutorSpecialization { AssemblyResourceId = "a" });
            try
            {
                Assert.Equal("ARS Sandbox", first.Domain.FriendlyName);
                Assert.NotSame(first, second);
                Assert.NotSame(first, special);

                ExecutorPool.ReleaseExecutor(first);
                Assert.Same(first, ExecutorPool.FetchExecutor<TestConnectionExecutor>());
            }
            finally
            {
                ExecutorPool.ReleaseExecutor(first);
                ExecutorPool.ReleaseExecutor(second);
                ExecutorPool.ReleaseExecutor(special);
            }
        }
    }
}
