/*
 * Runs the report tasks through the shared RunnerHarness against the sales report that RenderTests
 * stores, and reads each result back from the harness's local cache by the address the task
 * returns. Some tests chain two tasks, where the second takes the first's address or id: snapshot
 * then export, data snapshot then sort. The printer tests expect the task itself to throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using Xunit;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The report tasks besides rendering, on the stored sales report (RenderTests): snapshots,
    /// export, data snapshots and their sort, parameters, printers.
    /// </summary>
    public class ReportTaskTests
    {

        /// <summary>
        /// Sets the stored sales report, the DDR engine and a MinAmount parameter whose single
        /// value is the number as text, then returns the same task so it can be built inside
        /// harness.Run. The parameter is added to Parameters, not set.
        /// </summary>
        private static T WithSales<T>(T task, int minAmount) where T : ReportTask
        {
            task.ReportId = RenderTests.SalesId;
            task.ReportType = ReportEngineType.DDR;
            task.Parameters.Add(new ReportParameter("MinAmount", new[] { minAmount.ToString() }));
            return task;
        }

        [Fact]
        public void ReportSnapshotIsCachedAndExported()
        {
            var harness = RunnerHarness.Instance;
            // With the template "{1}" the address is the salt alone, which is the snapshot's id
            // (see the next test: {0} stays and {2} moves to {1}). So PrimaryUrl can serve
            // directly as the export's DocumentId.
            var snapshot = (TaskResult)harness.Run(WithSales(new SnapshotReportTask { UrlTemplate = "{1}" }, 30));

            // The export keeps the full template so that ReadResource can parse Salt and Name out
            // of the address. With MinAmount 30, the test expects East's row to pass the filter
            // and South's row not to.
            var export = (TaskResult)harness.Run(new ExportDocumentTask
            {
                Name = "Sales", ReportId = RenderTests.SalesId, ReportType = ReportEngineType.DDR, DocumentId = snapshot.PrimaryUrl,
                Extension = "HTML", UrlTemplate = "{0}?Salt={1}&Name={2}"
            });

            var html = harness.ReadResource(export.PrimaryUrl);
            Assert.Contains("East", html);
            Assert.DoesNotContain("South", html);
        }

        [Fact]
        public void ReportSnapshotAddressKeepsTheSlotsOfTheTemplate()
        {
            var harness = RunnerHarness.Instance;
            var snapshot = (TaskResult)harness.Run(WithSales(new SnapshotReportTask { UrlTemplate = "{0}?Salt={1}&Name={2}" }, 30));

            // Only the salt is filled in, with the snapshot's id: the name slots stay for the
            // resources exported from it.
            Assert.Matches("^\\{0\\}\\?Salt=[0-9a-f-]{36}&Name=\\{1\\}$", snapshot.PrimaryUrl);
        }

        [Fact]
        public void DataSnapshotIsFetchedAndSorted()
        {
            var harness = RunnerHarness.Instance;
            // A data snapshot takes its parameters as a JSON array rather than ReportParameter
            // entries, and DataDefinition names the data sets to fetch. Here MinAmount is 20.
            var snapshot = (ReportTaskResult)harness.Run(new DataSnapshotTask
            {
                ReportId = RenderTests.SalesId, UrlTemplate = "{1}",
                DataDefinition = "{\"Name\":\"Sales\",\"DataSets\":[\"Sales\"]}",
                DataParameters = "[{\"Name\":\"MinAmount\",\"Value\":\"20\"}]"
            });
            // The sort works on the stored data snapshot, found by its SnapshotId, and orders the
            // first table's amount field descending.
            var sorted = (ReportTaskResult)harness.Run(new DataSnapshotSortTask
            {
                ReportId = RenderTests.SalesId, DocumentId = snapshot.SnapshotId, UrlTemplate = "{1}",
                SortState = "{\"0\":{\"0\":{\"Expression\":\"=Fields!amount.Value\",\"Direction\":\"Descending\"}}}"
            });

            var data = harness.ReadCached(sorted.PrimaryUrl);
            // East coming before South shows the descending order. The cached text is passed as
            // the message so that a failure shows what was sorted.
            Assert.True(data.IndexOf("East", StringComparison.Ordinal) < data.IndexOf("South", StringComparison.Ordinal), data);
            Assert.DoesNotContain("North", data);
        }

        [Fact]
        public void ParametersArePopulatedWithTheirValidValues()
        {
            var harness = RunnerHarness.Instance;
            // With MinAmount 40, the cached parameter list should hold the parameter's name, North
            // among its valid values, and 40 as its value.
            var result = (TaskResult)harness.Run(WithSales(new PopulateParametersTask { UrlTemplate = "{1}" }, 40));

            var parameters = harness.ReadCached(result.PrimaryUrl);
            Assert.Contains("MinAmount", parameters);
            Assert.Contains("North", parameters);
            Assert.Contains("40", parameters);
        }

        [Fact]
        public void ParametersThatDependOnEachOtherArePopulated()
        {
            // Fills the runner_sales table that the inline report below queries.
            DataSetTaskTests.CreateSalesData();
            // From takes its valid values from Above, which filters on To, and To takes its values
            // from Below, which filters on From, so each parameter's list depends on the other.
            // Both are nullable: with no value, coalesce turns them into 0 and 100. The comparison
            // signs are escaped because the query sits in XML.
            const string report =
                "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition\">" +
                "<DataSources><DataSource Name=\"db\"><ConnectionProperties><DataProvider>POSTGRESQL</DataProvider>" +
                "<ConnectString>" + DataSetTaskTests.PostgreSql + "</ConnectString></ConnectionProperties></DataSource></DataSources>" +
                "<DataSets><DataSet Name=\"Above\"><Query><DataSourceName>db</DataSourceName>" +
                "<CommandText>select amount from runner_sales where amount &gt; coalesce(@to::int, 0) order by amount</CommandText>" +
                "<QueryParameters><QueryParameter Name=\"to\"><Value>=Parameters!To.Value</Value></QueryParameter></QueryParameters></Query></DataSet>" +
                "<DataSet Name=\"Below\"><Query><DataSourceName>db</DataSourceName>" +
                "<CommandText>select amount from runner_sales where amount &lt; coalesce(@from::int, 100) order by amount</CommandText>" +
                "<QueryParameters><QueryParameter Name=\"from\"><Value>=Parameters!From.Value</Value></QueryParameter></QueryParameters></Query></DataSet></DataSets>" +
                "<ReportParameters><ReportParameter Name=\"From\"><DataType>Integer</DataType><Nullable>true</Nullable>" +
                "<ValidValues><DataSetReference><DataSetName>Above</DataSetName><ValueField>amount</ValueField></DataSetReference></ValidValues></ReportParameter>" +
                "<ReportParameter Name=\"To\"><DataType>Integer</DataType><Nullable>true</Nullable>" +
                "<ValidValues><DataSetReference><DataSetName>Below</DataSetName><ValueField>amount</ValueField></DataSetReference></ValidValues></ReportParameter></ReportParameters>" +
                "<Body><ReportItems /><Height>1in</Height></Body><Width>6.5in</Width></Report>";
            var harness = RunnerHarness.Instance;
            string reportId;
            using (var client = harness.Store.Client(harness.AdminToken))
            {
                // The report is uploaded as the administrator through the store's client, and its
                // id comes back as an object that is cast to string.
                reportId = (string)client.Upload<Report>(new MemoryStream(Encoding.UTF8.GetBytes(report)), new UploadOptions { Name = "Range" }).Id;
            }

            // No parameter values are given, so both start as null.
            var result = (TaskResult)harness.Run(new PopulateParametersTask { ReportId = reportId, ReportType = ReportEngineType.DDR, UrlTemplate = "{1}" });

            var parameters = harness.ReadCached(result.PrimaryUrl);
            Assert.Contains("From", parameters);
            Assert.Contains("To", parameters);
        }

        [Fact]
        public void PrinterOptionsOfAMissingPrinterAreRefused()
        {
            // Asking for the options of an unknown printer is expected to fail, with the printer's
            // name in the message.
            var error = Assert.ThrowsAny<Exception>(() => RunnerHarness.Instance.Run(new GetPrinterOptionsTask { PrinterName = "no-such-printer", UrlTemplate = "{1}" }));

            Assert.Contains("no-such-printer", error.Message);
        }

        [Fact]
        public void PrintingRendersTheReportAndSetsUpThePrinter()
        {
            var harness = RunnerHarness.Instance;
            // Stores a Printer document and uses its id as the job's PrinterId.
            var printer = harness.Add(new Printer { Name = "office" });

            var error = Assert.ThrowsAny<Exception>(() => harness.Run(WithSales(new PrintReportTask
            {
                Name = "Sales", PrinterOptions = new PrintingOptions { PrinterId = printer, Copies = 1 }
            }, 20)));

            // No printer exists here: the report is rendered and the job stops where the
            // printer's settings are read (System.Drawing.Printing finds no such printer).
            Assert.Contains("PrintingHelper.SetOptions", error.StackTrace);
        }
    }
}
