/*
 * Checks separate rules of the runner's parts, mostly without a full task run. Cached puts a text
 * in the harness cache under a random key and wraps it in a ResourceInfo with a report name, a
 * fixed execution time and parameters. Distribute hands such a resource to a FileShareDistributor
 * aimed at a temporary folder, and Files lists that folder by ordinal name. Other tests cover the
 * default result expiration, the removal of expired cache entries, executor pool reuse and
 * specialization, the communication queue, subreport loading, parameter serialization and the
 * select-all optimization check. All of them rely on RunnerHarness.Instance having set up the
 * cache and the executor pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using QuaveRen.Server;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.SectionReportModel;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Runner.Distributing;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Runner.Executing.DataSets;
using QuaveRen.Server.Scheduling;
using QuaveRen.Tests.Core;
using Xunit;
using Expiration = QuaveRen.Server.Implementation.Expiration;
using ReportParameter = QuaveRen.Server.Documents.ReportParameter;
using ReportParameterDomain = QuaveRen.Server.Documents.ReportParameterDomain;
using ArReportParameter = QuaveRen.Server.Runner.Executing.AR.ReportParameter;
using RdlParameter = GrapeCity.QuaveRen.PageReportModel.ReportParameter;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The rules the runner's jobs rest on: names and existing files of the file-share
    /// distribution, the expiry of cached results, the pool of sandboxed executors.
    /// </summary>
    public class RunnerRulesTests
    {
        /// <summary>
        /// The key has the form "&lt;guid&gt;\report", so each call gets its own entry. The
        /// metadata feeds file-name templates, and the execution time is fixed so a date format
        /// always yields the same text.
        /// </summary>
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

        /// <summary>
        /// Sets the share path on the method, then distributes the single resource using the
        /// harness's cache and auditing service.
        /// </summary>
        private static void Distribute(string share, TaskFileShareDistributiveMethod method, ResourceInfo resource)
        {
            method.Path = share;
            new FileShareDistributor(method, RunnerHarness.Instance.Cache, RunnerHarness.Instance.Auditing).Execute(new[] { resource });
        }

        /// <summary>
        /// Ordinal order puts upper case before lower case: "Sales-…" &lt; "Totals.csv" &lt;
        /// "plain", because 'S' &lt; 'T' &lt; 'p'.
        /// </summary>
        private static string[] Files(string share) => Directory.GetFiles(share).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        [Fact]
        public void FileShareNamesFollowTheTemplateAndTheExtensionRule()
        {
            var share = CoreTestHelpers.TempDirectory();
            var region = new ReportParameter("Region", new[] { "North/East" });

            // &ReportName gives "Sales", &{ExecutionTime:yyyyMMdd} gives the formatted fixed time,
            // and ?Region gives the parameter value. The slash in "North/East" becomes "_", and
            // AddOriginal appends ".csv".
            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "&ReportName-&{ExecutionTime:yyyyMMdd}-?Region", ExtensionBehavior = FileExtensionBehavior.AddOriginal }, Cached("1", "Sales", region));
            // Without an ExtensionBehavior, the name stays "plain" with no extension.
            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "plain" }, Cached("2", "Sales"));
            // Without a FileName, the report name "Totals" is used, and ".csv" is still added.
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
                // With AddNumberToFileName, three rounds give "s.csv", "s (1).csv" and "s
                // (2).csv", so the last text, "c", ends up in "s (2).csv".
                Distribute(share, new TaskFileShareDistributiveMethod { FileName = "s", ExtensionBehavior = FileExtensionBehavior.AddOriginal, ExistingBehavior = ExistingFileBehavior.AddNumberToFileName }, Cached(text, "S"));
                // With Overwrite, "o" is written three times and keeps only the last text.
                Distribute(share, new TaskFileShareDistributiveMethod { FileName = "o", ExistingBehavior = ExistingFileBehavior.Overwrite }, Cached(text, "O"));
            }

            // "o" sorts first; within the s files, the space (32) sorts before "." (46), so the
            // numbered names come before "s.csv".
            Assert.Equal(new[] { "o", "s (1).csv", "s (2).csv", "s.csv" }, Files(share));
            Assert.Equal("c", File.ReadAllText(Path.Combine(share, "s (2).csv")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(share, "o")));
        }

        [Fact]
        public void FileShareTemplatesKeepTheTokenOrderAndAllowMissingValues()
        {
            var share = CoreTestHelpers.TempDirectory();
            // This resource has no report name at all; an explicit FileName must still work
            // without one.
            var unnamed = Cached("3", "Sales");
            unnamed.Metadata.Remove(ResourceInfoMetadataKey.ReportName);

            // Tokens are joined with no separator, and the literal text keeps its place: "Sales" +
            // "North".
            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "&ReportName?Region" }, Cached("1", "Sales", new ReportParameter("Region", new[] { "North" })));
            // An empty value list makes ?Region expand to nothing, which leaves "none".
            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "none?Region" }, Cached("2", "Sales", new ReportParameter("Region", new string[0])));
            Distribute(share, new TaskFileShareDistributiveMethod { FileName = "unnamed" }, unnamed);

            Assert.Equal(new[] { "SalesNorth", "none", "unnamed" }, Files(share));
        }

        [Fact]
        public void AMissingShareIsReportedAsNotAccessible()
        {
            // The folder lies under a fresh temporary directory and is never created.
            var missing = Path.Combine(CoreTestHelpers.TempDirectory(), "gone");

            // The error must be an InformationException whose message names the missing path.
            var error = Assert.Throws<InformationException>(() => Distribute(missing, new TaskFileShareDistributiveMethod(), Cached("x", "Sales")));

            Assert.Contains(missing, error.Message);
        }

        [Fact]
        public void ResultsKeepThePolicyExpirationOrAnHour()
        {
            DataSetTaskTests.CreateSalesData();
            var harness = RunnerHarness.Instance;
            // Runs a data set query with UrlTemplate "{1}", uses the result's PrimaryUrl as the
            // cache key, and returns the expiration the runner registered for it.
            Func<TaskPolicy, IExpiration> run = policy =>
            {
                var task = new ExecuteDataSetQueryTask { Query = "{\"DataSourceName\":\"pg-sales\",\"CommandText\":\"select 1\"}", UserContext = "", UrlTemplate = "{1}" };
                var key = ((TaskResult)harness.Run(task, policy)).PrimaryUrl;
                return harness.Registry.Keys[key];
            };

            // A policy's 7-minute sliding expiry is registered unchanged.
            Assert.Equal(TimeSpan.FromMinutes(7), run(new TaskPolicy(new TaskCachePolicy(new Expiration(null, TimeSpan.FromMinutes(7))), null)).Sliding);
            // With no policy, an absolute expiry about an hour ahead is expected. The 59 to 61
            // minute window allows for the time the run takes.
            var absolute = run(null).Absolute.ToUniversalTime();
            Assert.InRange(absolute, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        }

        [Fact]
        public void ExpiredResultsAreDroppedAndUnregistered()
        {
            var harness = RunnerHarness.Instance;
            var key = "expiring-" + Guid.NewGuid().ToString("N");
            // The entry expires absolutely one second after insertion.
            harness.Cache.Insert(key, CacheItemPriority.Normal, new Expiration(DateTime.UtcNow.AddSeconds(1), null), new CacheValueStream("text/plain", new byte[] { 1 }));
            Assert.NotNull(harness.Cache.Get(key));

            // Polls every 100 ms, up to 300 times (30 seconds), until the entry is gone.
            for (var i = 0; i < 300 && harness.Cache.Get(key) != null; i++) Thread.Sleep(100);

            Assert.Null(harness.Cache.Get(key));
            // Dropping the entry must also remove its key from the controller registry.
            Assert.False(harness.Registry.Keys.ContainsKey(key));
        }

        [Fact]
        public void ExecutorsRunSandboxedAndAreReusedOnlyWhenFree()
        {
            // Reading Instance runs the harness constructor, which initializes ExecutorPool;
            // without it the pool is not set up.
            Assert.NotNull(RunnerHarness.Instance);
            var first = ExecutorPool.FetchExecutor<TestConnectionExecutor>();
            var second = ExecutorPool.FetchExecutor<TestConnectionExecutor>();
            // A different specialization must yield its own executor, not one of the two fetched
            // above.
            var special = ExecutorPool.FetchExecutor<TestConnectionExecutor>(new ExecutorSpecialization { AssemblyResourceId = "a" });
            try
            {
                // Executors run in a separate AppDomain named "ARS Sandbox".
                Assert.Equal("ARS Sandbox", first.Domain.FriendlyName);
                Assert.NotSame(first, second);
                Assert.NotSame(first, special);

                ExecutorPool.ReleaseExecutor(first);
                // Once released, the same executor is handed out again.
                Assert.Same(first, ExecutorPool.FetchExecutor<TestConnectionExecutor>());
            }
            finally
            {
                // first was fetched a second time above, so this release matches that second
                // fetch.
                ExecutorPool.ReleaseExecutor(first);
                ExecutorPool.ReleaseExecutor(second);
                ExecutorPool.ReleaseExecutor(special);
            }
        }

        [Fact]
        public void ExecutorsAreFetchedWithTheAskedSpecialization()
        {
            Assert.NotNull(RunnerHarness.Instance);
            var special = new ExecutorSpecialization { AssemblyResourceId = "facade" };

            // UsingExecutor must pass the asked specialization through to the executor it lends to
            // the callback.
            ExecutorFacade.UsingExecutor<TestConnectionExecutor>(null, null, default(LicenseStatus), executor =>
            {
                Assert.Equal("facade", executor.Specialization.AssemblyResourceId);
                return null;
            }, special);
        }

        [Fact]
        public void ACallQueuedWhileTheQueueIsClearedStillRuns()
        {
            var queue = new CommunicationQueue(50);
            var ran = false;

            // The call clears the queue it runs in and then enqueues another call. Because ran is
            // checked straight after, both calls must have run by the time the outer Enqueue
            // returns.
            queue.Enqueue(() => { queue.Clear(); queue.Enqueue(() => ran = true); });

            Assert.True(ran);
        }

        [Fact]
        public void ASubreportUsedByTwoControlsIsReadForEach()
        {
            // Two SubReport controls name the same server report.
            const string main = "<Report Name=\"Main\"><Sections><Section Name=\"Detail\">" +
                "<Control Type=\"SubReport\" Name=\"a\" ReportName=\"server:///reports/sub\" /><Control Type=\"SubReport\" Name=\"b\" ReportName=\"server:///reports/sub\" />" +
                "</Section></Sections></Report>";
            // Only one stream is given for "sub", yet each control must end up with its own loaded
            // "Sub" report.
            var subreports = new Dictionary<string, Stream> { { "sub", new MemoryStream(Encoding.UTF8.GetBytes("<Report Name=\"Sub\" />")) } };
            var report = SectionReportReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(main)), subreports);

            report.Run();

            Assert.Equal(new[] { "Sub", "Sub" }, report.Sections.Cast<Section>().SelectMany(x => x.Controls.OfType<SubReport>()).Select(x => x.Report.Name));
        }

        [Fact]
        public void AStringValueWithInvalidXmlCharactersAndNoLabelIsSerialized()
        {
            // The parameter gets a value but no label.
            var parameter = new ArReportParameter(new Parameter { Key = "Note", Type = Parameter.DataType.String });
            parameter.AddValue("a\u0001b");
            var stream = new MemoryStream();

            ParametersSurrogate.Serialize(new List<IReportParameter> { parameter }, stream);

            Assert.Contains("Label=", Encoding.UTF8.GetString(stream.ToArray()));
        }

        /// <summary>
        /// Builds a report where A's valid values come from data set As, on a SemanticDP source
        /// whose query parameter takes B's value. It asks ShouldOptimizeSelectAll about A, with
        /// both task parameters in the DataSource domain.
        /// </summary>
        private static bool OptimizesSelectAll(string queryParameter, string validValuesOfB)
        {
            var definition = new PageReport();
            definition.Load(new StringReader("<Report><DataSources>" +
                "<DataSource Name=\"sem\"><ConnectionProperties><DataProvider>SemanticDP</DataProvider></ConnectionProperties></DataSource>" +
                "<DataSource Name=\"db\"><ConnectionProperties><DataProvider>POSTGRESQL</DataProvider></ConnectionProperties></DataSource></DataSources>" +
                "<DataSets><DataSet Name=\"As\"><Query><DataSourceName>sem</DataSourceName><QueryParameters><QueryParameter Name=\"" + queryParameter + "\">" +
                "<Value>=Parameters!B.Value</Value></QueryParameter></QueryParameters></Query></DataSet>" +
                "<DataSet Name=\"Bs\"><Query><DataSourceName>db</DataSourceName></Query></DataSet></DataSets><ReportParameters>" +
                "<ReportParameter Name=\"A\"><ValidValues><DataSetReference><DataSetName>As</DataSetName></DataSetReference></ValidValues></ReportParameter>" +
                "<ReportParameter Name=\"B\">" + validValuesOfB + "</ReportParameter></ReportParameters></Report>"));
            var task = new List<ReportParameter> { new ReportParameter("A", ReportParameterDomain.DataSource), new ReportParameter("B", ReportParameterDomain.DataSource) };
            return QuaveRen.Server.Runner.Executing.DDR.ReportExtension.ShouldOptimizeSelectAll(definition.Report.ReportParameters.Cast<RdlParameter>().First(), task, definition.Report);
        }

        [Fact]
        public void SelectAllIsNotOptimizedWhenAReferencedParameterDoesNotQualify()
        {
            // Not optimized when B's own valid values come from Bs on a PostgreSQL source.
            Assert.False(OptimizesSelectAll("q", "<ValidValues><DataSetReference><DataSetName>Bs</DataSetName></DataSetReference></ValidValues>"));
            // Not optimized when the query parameter is named B and B has no valid values.
            Assert.False(OptimizesSelectAll("B", ""));
        }
    }
}
