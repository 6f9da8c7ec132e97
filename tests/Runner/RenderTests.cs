/*
 * Renders a stored page report to CSV through the runner and checks the three places the result
 * goes. SalesReport is an RDL definition whose Sales data set is filtered by the MinAmount
 * parameter, while its Amounts data set supplies that parameter's valid values. The report is
 * uploaded once per process through the lazy SalesId, and SalesTask builds the render task for a
 * given id and minimum. The test points SMTP at an in-process sink and runs the task with a cache
 * policy and two distribution methods. It then checks the cached CSV, the mail and the file copied
 * to a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Tests.Core;
using Xunit;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;
using Expiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// Rendering a stored report: its data set read from PostgreSQL, the CSV in the runner's
    /// cache, distributed by e-mail (to an SMTP sink on 127.0.0.1) and to a file share (a folder).
    /// </summary>
    public class RenderTests
    {
        internal const string SalesReport =
            "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition\">" +
            "<DataSources><DataSource Name=\"db\"><ConnectionProperties><DataProvider>POSTGRESQL</DataProvider>" +
            "<ConnectString>" + DataSetTaskTests.PostgreSql + "</ConnectString></ConnectionProperties></DataSource></DataSources>" +
            "<DataSets><DataSet Name=\"Sales\"><Query><DataSourceName>db</DataSourceName>" +
            "<CommandText>select region, amount from runner_sales where amount &gt;= @min::int order by amount</CommandText>" +
            "<QueryParameters><QueryParameter Name=\"min\"><Value>=Parameters!MinAmount.Value</Value></QueryParameter></QueryParameters>" +
            "</Query></DataSet>" +
            "<DataSet Name=\"Amounts\"><Query><DataSourceName>db</DataSourceName><CommandText>select amount, region from runner_sales order by amount</CommandText></Query></DataSet></DataSets>" +
            "<ReportParameters><ReportParameter Name=\"MinAmount\"><DataType>Integer</DataType><Prompt>Minimum</Prompt>" +
            "<ValidValues><DataSetReference><DataSetName>Amounts</DataSetName><ValueField>amount</ValueField><LabelField>region</LabelField></DataSetReference></ValidValues>" +
            "<DefaultValue><Values><Value>25</Value></Values></DefaultValue></ReportParameter></ReportParameters>" +
            "<Body><ReportItems /><Height>1in</Height></Body><Width>6.5in</Width></Report>";

        /// <summary>
        /// Lazy, so the upload runs once, on the first read of SalesId from any test in the
        /// process; later reads reuse the stored id.
        /// </summary>
        private static readonly Lazy<string> Sales = new Lazy<string>(UploadSalesReport);

        /// <summary>The sales report, stored once for the runner's tests.</summary>
        internal static string SalesId => Sales.Value;

        /// <summary>
        /// Sets up the sales data before uploading, because the report's queries read it. Returns
        /// the store's id for the new document.
        /// </summary>
        private static string UploadSalesReport()
        {
            DataSetTaskTests.CreateSalesData();
            var harness = RunnerHarness.Instance;
            using (var client = harness.Store.Client(harness.AdminToken))
            {
                return (string)client.Upload<Report>(new MemoryStream(Encoding.UTF8.GetBytes(SalesReport)), new UploadOptions { Name = "Sales" }).Id;
            }
        }

        /// <summary>
        /// Builds a CSV render with the DDR engine. The minimum goes in as a single string value of
        /// MinAmount.
        /// </summary>
        internal static RenderReportTask SalesTask(string reportId, int minAmount) => new RenderReportTask
        {
            ReportId = reportId,
            ReportType = ReportEngineType.DDR,
            Name = "Sales",
            Extension = "CSV",
            Parameters = { new ReportParameter("MinAmount", new[] { minAmount.ToString() }) }
        };

        [Fact]
        public void RenderedReportIsCachedMailedAndCopiedToTheShare()
        {
            var harness = RunnerHarness.Instance;
            var share = CoreTestHelpers.TempDirectory();
            using (var sink = new SmtpSink())
            {
                harness.Configuration.Set(ConfigurationSection.Smtp, new Dictionary<string, string>
                {
                    { SmtpService.Settings.Host, "127.0.0.1" }, { SmtpService.Settings.Port, sink.Port.ToString() }, { SmtpService.Settings.From, "reports@example.test" }
                });
                // Results are cached with a 10-minute sliding expiry, mailed as an attachment and
                // copied to the share. With FileName "sales" and AddOriginal, the file name
                // becomes "sales.csv".
                var policy = new TaskPolicy(new TaskCachePolicy(new Expiration(null, TimeSpan.FromMinutes(10))), new TaskDistribution
                {
                    Methods = new ITaskDistributiveMethod[]
                    {
                        new TaskEMailDistributiveMethod { To = "boss@example.test", Subject = "Sales report", MessageBody = "Attached.", AsAttachment = true },
                        new TaskFileShareDistributiveMethod { Path = share, FileName = "sales", ExtensionBehavior = Server.Scheduling.FileExtensionBehavior.AddOriginal }
                    }
                });

                // With a minimum of 20, the assertions expect South and East rows in the CSV and
                // no North row, as filtered by amount >= @min.
                var result = (ReportTaskResult)harness.Run(SalesTask(SalesId, 20), policy);

                Assert.Equal("Sales", result.ReportName);
                Assert.True(result.Distributed);
                // ReadResource takes Salt and Name from the URL's query and reads the cache key
                // "salt\name".
                var csv = harness.ReadResource(result.PrimaryUrl);
                Assert.Contains("South", csv);
                Assert.Contains("East", csv);
                Assert.DoesNotContain("North", csv);

                // Waits at most 20 seconds for the sink to receive a message.
                var mail = sink.WaitForMessage(TimeSpan.FromSeconds(20));
                Assert.Equal(new[] { "boss@example.test" }, sink.Recipients);
                Assert.Contains("Sales report", mail);
                // The mail is expected to name the .csv attachment.
                Assert.Contains(".csv", mail);

                // Exactly one file must land in the share, with the name from the template plus
                // the original extension and the same text as the cached CSV.
                var copied = Assert.Single(Directory.GetFiles(share));
                Assert.Equal("sales.csv", Path.GetFileName(copied));
                Assert.Equal(csv, File.ReadAllText(copied));
            }
        }
    }
}
