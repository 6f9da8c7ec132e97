/*
 * Runs the agent program as a child process (AgentProcess) against the shared controller and
 * watches it from outside, through the controller's service and the store's REST endpoint. The
 * first test follows the agent's life: it registers, the controller reports it Ready, SIGINT stops
 * it with exit code 0, and the controller then reports it shut down. The second test builds the
 * sales data and swaps in a licence manager that licenses everything. It points the controller's
 * SMTP settings at a local sink, uploads a report, and schedules it twice. It then checks the
 * mail, the file on the share and the agent's cache, and puts the saved licence manager back in
 * its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using TeslaDb.Client;
using TeslaDb.Common;
using Xunit;
using Contract = QuaveRen.Server.Remoting.Controller;
using ConfigurationSection = QuaveRen.Server.Remoting.Controller.ConfigurationSection;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The agent program started from its host against the controller (ControllerFixture, its
    /// work distribution at akka.tcp://ARS-Controller-System@127.0.0.1:17925, tests/app.config).
    /// </summary>
    [Collection("Controller")]
    public class AgentHostTests
    {
        /// <summary>
        /// Written into the agent's config as RunnerService.ControllerMasterPath, so the agent
        /// looks for the controller's work distribution at this fixed port.
        /// </summary>
        internal const string MasterPath = "akka.tcp://ARS-Controller-System@127.0.0.1:17925/user/master";

        private readonly ControllerFixture _controller;

        /// <summary>
        /// xUnit passes in the fixture of the "Controller" collection, so every test here works
        /// against the same running controller.
        /// </summary>
        public AgentHostTests(ControllerFixture controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Each call makes a new folder and process, and the constructor blocks until the agent
        /// prints that it is running or throws; callers must dispose it.
        /// </summary>
        private AgentProcess StartAgent() =>
            new AgentProcess(ControllerFixture.ControllerAddress, MasterPath, StoreEndpoint);

        private static AgentState State(Guid id)
        {
            AgentState state = null;
            // Null while the controller does not yet know the agent; the captured variable carries
            // the answer out of the lambda that TestThreads.Run executes.
            QuaveRen.Tests.TestThreads.Run(() => state = ControllerFixture.Call(x => x.QueryAgentStates()).FirstOrDefault(x => x.Id == id));
            return state;
        }

        private static void Call(Action<Contract.IControllerService> call) => QuaveRen.Tests.TestThreads.Run(() => ControllerFixture.Call(call));

        /// <summary>
        /// Used both to install FullLicenseManager and to put the saved manager back, so the
        /// container ends the test as it began.
        /// </summary>
        private static void Replace<T>(IServiceContainer container, T service) where T : class
        {
            container.Remove<T>();
            container.Insert(service);
        }

        /// <summary>An administrator of the controller's store and the token it logs in with.</summary>
        private string AdminToken()
        {
            // A fresh name for each call, so repeated runs never meet a user that already exists
            // in the store.
            var name = "runner-" + Guid.NewGuid().ToString("N");
            using (var session = _controller.Server.Store.OpenSession(Users.LocalAdmin))
            {
                // The password is hashed with DefaultSecurityProvider, so the plain "secret" is
                // what the login below accepts.
                session.GetCollection<User>().Add(new User { Name = name, Email = name + "@mail.test", Password = DefaultSecurityProvider.HashPassword("secret"), Roles = new[] { "Administrator" } });
                session.ApplyChanges();
            }
            // The client starts without a token; the login's JSON answer gives the token, which
            // the upload and the scheduled task then use.
            return new RestClient(RestErrorHandler.ErrorCodeHandle, StoreEndpoint, null)
                .Json("POST", "accounts/login", new { userName = name, password = "secret" }).Value<string>("token");
        }

        /// <summary>A render task as the schedules store it: with the address template of its results.</summary>
        private static RenderReportTask Scheduled(RenderReportTask task)
        {
            // Changes the task in place and returns it; it must be set before Schedule reads the
            // task's properties, or the task sent to the agent lacks the template.
            task.UrlTemplate = "{0}?Salt={1}&Name={2}";
            return task;
        }

        /// <summary>
        /// The controller's REST base, given to the agent's config, the login and the upload alike.
        /// </summary>
        private string StoreEndpoint => "http://127.0.0.1:" + _controller.RestPort + "/api/";

        /// <summary>A policy whose schedule falls due in a few seconds: it renders the report and distributes it.</summary>
        private static void Schedule(string reportId, string code, string token, DistributionMethod distribution)
        {
            // The code serves as both the policy's name and the journal entry's accession code.
            // StartDate is five seconds ahead and every recurrence and exception list is empty.
            // The single task carries the token and the properties of a sales render task for
            // reportId with 20.
            var policy = new Contract.Policy
            {
                Name = code, TargetId = reportId, CreatedBy = Users.LocalAdmin.Name, ModifiedBy = Users.LocalAdmin.Name,
                CreationDate = DateTime.Now, ModifiedDate = DateTime.Now, PolicyType = PolicyType.ScheduledPolicy,
                Schedule = new Contract.Schedule
                {
                    Enabled = true,
                    RecurrenceSet = new Contract.RecurrenceSet
                    {
                        StartDate = DateTime.Now.AddSeconds(5), RecurrenceDates = new DateTime[0], ExceptionDates = new DateTime[0],
                        RecurrenceRules = new Contract.RecurrenceRule[0], ExceptionRules = new Contract.RecurrenceRule[0]
                    }
                },
                Distribution = distribution,
                JournalEntry = new Contract.JournalEntryTemplate
                {
                    AccessionCode = code, Priority = QuaveRen.Server.Journal.JournalEntryPriority.Normal,
                    Job = new Contract.Job { Tasks = new[] { new Contract.Task(Guid.Empty, code, Scheduled(RenderTests.SalesTask(reportId, 20)).GetProperties(), token) } }
                }
            };
            Call(x => x.InsertPolicy(Users.LocalAdmin.Name, policy));
        }

        [Fact]
        public void AgentRegistersReportsItsStateAndStopsCleanly()
        {
            Guid id;
            using (var agent = StartAgent())
            {
                // The agent writes its id into its own config only after the controller registers
                // it; this polls for up to 60 seconds.
                Assert.True(ControllerFixture.Eventually(() => agent.AgentId != Guid.Empty, 60000), agent.Output);
                id = agent.AgentId;
                Assert.True(ControllerFixture.Eventually(() => State(id)?.Status == AgentStatus.Ready), agent.Output);

                // Stop sends SIGINT and waits up to a minute before killing, so exit code 0 proves
                // the agent shut itself down.
                Assert.Equal(0, agent.Stop());
                Assert.Contains("The agent stopped.", agent.Output);
            }
            // Checked after disposal, using the id saved outside the using block.
            Assert.True(ControllerFixture.Eventually(() => State(id)?.Status == AgentStatus.ShuttedDown));
        }

        /// <summary>
        /// A report's schedule falls due at the controller; its render task goes through TeslaNb to
        /// the agent's worker (behind the licence checks: the test's own licence manager), which
        /// renders it, keeps the result in its cache and distributes it by e-mail and to a share.
        /// </summary>
        [Fact]
        public void RenderTaskQueuedAtTheControllerIsRenderedCachedAndDistributed()
        {
            DataSetTaskTests.CreateSalesData();
            var container = _controller.Container;
            // Saved before the swap so the finally block can restore it even when an assertion
            // fails.
            var licences = container.Get<ILicenseManager>();
            Replace<ILicenseManager>(container, new FullLicenseManager());
            var share = CoreTestHelpers.TempDirectory();
            try
            {
                using (var sink = new SmtpSink())
                using (var agent = StartAgent())
                {
                    // Ready is checked as well as the id, so the policies below are not inserted
                    // before the agent can take work.
                    Assert.True(ControllerFixture.Eventually(() => agent.AgentId != Guid.Empty && State(agent.AgentId)?.Status == AgentStatus.Ready, 60000), agent.Output);
                    // Sends the agent's mail to the sink's port on 127.0.0.1.
                    Call(x => x.SetConfiguration(ConfigurationSection.Smtp, new Dictionary<string, string>
                    {
                        { SmtpService.Settings.Host, "127.0.0.1" }, { SmtpService.Settings.Port, sink.Port.ToString() }, { SmtpService.Settings.From, "reports@example.test" }
                    }));
                    var token = AdminToken();
                    string reportId;
                    using (var client = new RestStorageClient(token, AuditRequestSource.RestApi, StoreEndpoint))
                    {
                        // A unique name per run; the returned Id becomes the policies' target.
                        reportId = (string)client.Upload<Report>(new MemoryStream(Encoding.UTF8.GetBytes(RenderTests.SalesReport)), new UploadOptions { Name = "Sales " + Guid.NewGuid().ToString("N") }).Id;
                    }

                    // The controller keeps one distribution method per policy: one schedule mails
                    // the report, another puts it on the share.
                    var code = "runner-" + Guid.NewGuid().ToString("N");
                    Schedule(reportId, code + "-mail", token, new EMailDistribution { To = new[] { "boss@example.test" }, Subject = "Sales report", MessageBody = "Attached.", AsAttachment = true });
                    Schedule(reportId, code + "-share", token, new FileShareDistribution { Path = share, FileName = "sales", ExtensionBehavior = FileExtensionBehavior.AddOriginal });

                    // Null when no message arrives within two minutes.
                    var mail = sink.WaitForMessage(TimeSpan.FromMinutes(2));
                    Assert.True(mail != null, agent.Output);
                    Assert.Contains("Sales report", mail);
                    Assert.True(ControllerFixture.Eventually(() => Directory.GetFiles(share).Length == 1, 60000), agent.Output);
                    // The share holds a single file named from "sales" plus the original
                    // extension, which here is .csv.
                    var csv = File.ReadAllText(Path.Combine(share, "sales.csv"));
                    // With the 20 given to SalesTask, South (25) is in the rows and North (10) is
                    // not.
                    Assert.Contains("South", csv);
                    Assert.DoesNotContain("North", csv);
                    // Some file in the agent's cache has exactly the text that was distributed.
                    Assert.Contains(Directory.GetFiles(Path.Combine(agent.Folder, "cache")), file => File.ReadAllText(file) == csv);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so later tests see the saved licence manager
                // again.
                Replace(container, licences);
            }
        }
    }
}
