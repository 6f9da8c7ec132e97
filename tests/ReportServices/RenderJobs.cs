/*
 * Runs report rendering, export, relayout, cancellation and e-mail delivery end to end against the
 * test controller and one agent process shared by the class through the Agent fixture. Each test
 * logs in, enters a licensed scope, starts the agent if it is not yet running and uploads the
 * sales report. It then polls each request with Wait until the request leaves Pending and Running.
 * The constructor seeds the rs_sales table that the report's query reads, so every test sees the
 * same three rows. Results are fetched through the site's cache handler by appending a request's
 * PrimaryUrl to "cache".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Runtime;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using QuaveRen.Tests.Runner;
using Xunit;

namespace QuaveRen.Tests.ReportServices
{
    /// <summary>
    /// The report services' jobs that an agent runs: rendering, export, relayout, cancelling and
    /// sending a report by e-mail, with the agent program (AgentProcess) at the test controller.
    /// </summary>
    [Collection("Controller")]
    public class RenderJobs : IClassFixture<RenderJobs.Agent>
    {
        /// <summary>One agent program for the class's jobs, started by the first job that needs it.</summary>
        public sealed class Agent : IDisposable
        {
            /// <summary>
            /// Null until the first Start. xUnit creates a class fixture once per test class, so
            /// every test in the class shares this process.
            /// </summary>
            private AgentProcess _process;

            public void Start(ControllerFixture controller)
            {
                // Makes Start idempotent: later tests reuse the running agent instead of launching
                // a second one.
                if (_process != null)
                    return;
                _process = new AgentProcess(ServicesHost.ControllerAddress, ServicesHost.MasterPath, "http://127.0.0.1:" + controller.RestPort + "/api/");
                // Polls for up to 60000 ms until the process reports an agent id and the
                // controller lists that id as Ready. The empty-id check comes first, so Ready is
                // never asked about Guid.Empty. On timeout the assertion message carries the
                // process's output.
                Assert.True(ControllerFixture.Eventually(() => _process.AgentId != Guid.Empty && Ready(_process.AgentId), 60000), _process.Output);
            }

            /// <summary>
            /// Stops the agent only if some test actually started it.
            /// </summary>
            public void Dispose() => _process?.Dispose();
        }

        /// <summary>
        /// The report's data source and the constructor's seeding both use this connection string,
        /// so they reach the same database.
        /// </summary>
        private const string PostgreSql = "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=quaveren";

        /// <summary>
        /// A minimal definition with one data source, one data set ordered by amount and an empty
        /// body. Rows therefore come out as North 10, South 20, East 30, and the CSV and HTML
        /// assertions depend on these rows.
        /// </summary>
        private const string SalesReport =
            "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition\">" +
            "<DataSources><DataSource Name=\"db\"><ConnectionProperties><DataProvider>POSTGRESQL</DataProvider>" +
            "<ConnectString>" + PostgreSql + "</ConnectString></ConnectionProperties></DataSource></DataSources>" +
            "<DataSets><DataSet Name=\"Sales\"><Query><DataSourceName>db</DataSourceName>" +
            "<CommandText>select region, amount from rs_sales order by amount</CommandText></Query></DataSet></DataSets>" +
            "<Body><ReportItems /><Height>1in</Height></Body><Width>6.5in</Width></Report>";

        private readonly ControllerFixture _controller;
        private readonly ServicesHost _services;
        private readonly Agent _agent;

        public RenderJobs(ControllerFixture controller, Agent agent)
        {
            _controller = controller;
            _agent = agent;
            // xUnit builds a new instance for each test, so each test starts its own services host
            // and reseeds the table.
            _services = ServicesHost.Start(controller);
            using (var connection = (IRelationalDbConnection)DataProviderRegistry.GetFactory("POSTGRESQL").CreateConnection(PostgreSql))
            {
                connection.Open();
                // Both statements can be rerun. The table is created only if it is missing, and
                // the three rows are inserted only while the table is empty, so repeated
                // constructions never duplicate data.
                foreach (var sql in new[] { "create table if not exists rs_sales (region varchar(10), amount int)", "insert into rs_sales select * from (values ('North', 10), ('South', 20), ('East', 30)) v where not exists (select 1 from rs_sales)" })
                    using (var command = connection.UnderlayingConnection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
            }
        }

        /// <summary>
        /// Asks the controller for all agent states over a WCF channel, on a thread run by
        /// TestThreads.Run. The lambda sets a captured flag, and that flag is returned.
        /// </summary>
        private static bool Ready(Guid agentId)
        {
            var ready = false;
            QuaveRen.Tests.TestThreads.Run(() =>
            {
                using (var channel = ServiceChannelFactory<Server.Remoting.Controller.IControllerServiceChannel>.Create(ControllerFixture.Binding(), new EndpointAddress(ServicesHost.ControllerAddress)))
                    ready = channel.QueryAgentStates().Any(s => s.Id == agentId && s.Status == AgentStatus.Ready);
            });
            return ready;
        }

        /// <summary>
        /// Fails at once if the request came back with an error. Otherwise it polls the status
        /// every 500 ms, up to 120 times (about a minute), while the state is Pending or Running.
        /// It returns the last info seen, which can still be Running after the limit, so the
        /// caller's state assertion then fails.
        /// </summary>
        private static RequestInfo Wait(IReportServiceChannel reports, string token, RequestResult request)
        {
            Assert.Null(request.Error);
            var info = request.Info;
            for (var i = 0; i < 120 && (info.State == RequestState.Pending || info.State == RequestState.Running); i++)
            {
                Thread.Sleep(500);
                info = reports.GetRequestStatus(token, info.RequestId).Info;
            }
            return info;
        }

        [Fact]
        public void ReportsAreRenderedOpenedExportedAndCancelled()
        {
            var designer = _services.Designer();
            var reports = _services.Reports();
            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            using (ServicesHost.Licensed(_controller))
            {
                _agent.Start(_controller);
                // Single asserts that the upload produced exactly one description, and its Id is
                // used by every later call in this test.
                var report = (ReportDescription)designer.UploadItem(token, StorageType.Report, new ReportDescription { Name = "Rendered sales" }, SalesReport).ItemDescriptions.Single();

                // Rendered for export: the page names the document the agent keeps for it.
                var rendered = Wait(reports, token, designer.RenderReport(token, report, new RenderOptions
                {
                    Extension = "HTML", ExtensionSettings = new Dictionary<string, string> { { "NeedExportSupport", "true" } }
                }));
                Assert.Equal(RequestState.Accomplished, rendered.State);
                // The report list opens the result through the site's resource handler.
                var html = _services.Get("cache" + rendered.PrimaryUrl);
                Assert.Contains("<td>South</td>", html);
                // Groups[1].Value is an empty string when the meta tag is missing, so a missing
                // tag surfaces as a failed export below rather than as an exception here.
                var documentId = Regex.Match(html, "name=\"DocumentId\" content=\"([^\"]+)\"").Groups[1].Value;

                var exported = Wait(reports, token, designer.ExportDocument(token, report, new ExportOptions { DocumentId = documentId, Extension = "CSV" }));
                Assert.Equal(RequestState.Accomplished, exported.State);
                Assert.Contains("East,30", _services.Get("cache" + exported.PrimaryUrl));
                // A random id that no render produced. The request ends Rejected with the
                // DocumentNotInCache code instead of throwing.
                var unknown = Wait(reports, token, designer.ExportDocument(token, report, new ExportOptions { DocumentId = Guid.NewGuid().ToString(), Extension = "CSV" }));
                Assert.Equal(RequestState.Rejected, unknown.State);
                Assert.Equal("DocumentNotInCache", unknown.ErrorCode);
                // Relayout exports the document to DDF, which the engine stand-in has no renderer for.
                var relayout = Wait(reports, token, designer.RelayoutDocument(token, report, new RelayoutOptions { DocumentId = documentId }));
                Assert.Equal(RequestState.Rejected, relayout.State);
                Assert.Contains("'DDF'", relayout.Exception.Message);

                // The example page's report list renders through its proxy's script endpoint and opens the result.
                var description = "{\"Id\":\"" + report.Id + "\",\"Name\":\"Rendered sales\",\"ReportType\":" + (int)report.ReportType + "}";
                // The script endpoint wraps its result in a "d" property, and Info holds the
                // request's id, state and result URL.
                var request = JObject.Parse(_services.GetJson("example/ReportService.svc/RenderReport", "description", description, "options", "{\"Extension\":\"CSV\"}"))["d"]["Info"];
                // Compares numeric states, so this loop keeps polling only while the state's
                // number is at or below Running's. It polls on the same 500 ms by 120 schedule as
                // Wait.
                for (var i = 0; i < 120 && (int)request["State"] <= (int)RequestState.Running; i++)
                {
                    Thread.Sleep(500);
                    request = JObject.Parse(_services.GetJson("example/ReportService.svc/GetRequestStatus", "requestId", "\"" + request["RequestId"] + "\""))["d"]["Info"];
                }
                Assert.Equal((int)RequestState.Accomplished, (int)request["State"]);
                Assert.Contains("South,20", _services.Get("cache" + request["PrimaryUrl"]));

                // Cancelled immediately after submission. The render may already have finished, so
                // either Cancelled or Accomplished is accepted, but the cancel call itself must
                // return no error.
                var cancelled = designer.RenderReport(token, report, new RenderOptions { Extension = "CSV" });
                Assert.Null(designer.CancelRequest(token, cancelled.Info.RequestId).Error);
                Assert.Contains(Wait(reports, token, cancelled).State, new[] { RequestState.Cancelled, RequestState.Accomplished });
            }
        }

        [Fact]
        public void AReportIsSentByMail()
        {
            var reports = _services.Reports();
            var token = reports.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            var configuration = _controller.Container.Get<IConfiguration>();
            // Saves the SMTP section so the finally block can restore it. A null section is
            // restored as an empty dictionary.
            var previous = configuration.Get(ConfigurationSection.Smtp);
            using (ServicesHost.Licensed(_controller))
            using (var sink = new SmtpSink())
            {
                _agent.Start(_controller);
                // Points the SMTP service at the local sink's port, so the sink captures the mail
                // instead of it leaving the machine.
                configuration.Set(ConfigurationSection.Smtp, new Dictionary<string, string>
                {
                    { SmtpService.Settings.Host, "127.0.0.1" }, { SmtpService.Settings.Port, sink.Port.ToString() }, { SmtpService.Settings.From, "reports@example.test" }
                });
                try
                {
                    var report = reports.Upload(token, new ReportDescription { Name = "Mailed sales" }, SalesReport).ItemDescriptions.Single();

                    var sent = reports.SendReportEmail(token, (ReportDescription)report, new RenderOptions { Extension = "CSV" },
                        new EMailDistribution { To = new[] { "boss@example.test" }, Subject = "Sales by mail", MessageBody = "Attached.", AsAttachment = true });

                    Assert.Null(sent.Error);
                    // Blocks for up to 30 seconds until the sink has received a message.
                    var mail = sink.WaitForMessage(TimeSpan.FromSeconds(30));
                    Assert.Equal(new[] { "boss@example.test" }, sink.Recipients);
                    Assert.Contains("Sales by mail", mail);
                    // Sending by mail must not leave a policy named "[e-mail]" on the report.
                    Assert.DoesNotContain(_services.Designer().GetPolicies(token, report.Id).Policies, x => x.Name == "[e-mail]");
                }
                finally
                {
                    configuration.Set(ConfigurationSection.Smtp, previous ?? new Dictionary<string, string>());
                }
            }
        }
    }
}
