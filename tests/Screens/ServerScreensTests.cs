/*
 * Drives the admin site's server screens over HTTP against the shared controller fixture, then
 * checks what each page shows and what reaches the controller's configuration, its licence manager
 * or an audit database. The constructor starts the site host for the fixture. Helpers register
 * placeholder agents, point SMTP at a local sink, post the security provider's apply and wait out
 * the site restart that apply causes. The classes of the "Controller" collection share one
 * fixture, so tests that swap container services or settings put them back in finally blocks or
 * using scopes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using QuaveRen.Tests.ReportServices;
using QuaveRen.Server.Execution;
using AgentRegistration = QuaveRen.Server.Remoting.Controller.AgentRegistration;
using QuaveRen.Tests.Site;
using Xunit;

namespace QuaveRen.Tests.Screens
{
    /// <summary>
    /// The server screens of the admin site (agents, licences, settings, SMTP, security provider,
    /// diagnostics, feedback, the agent installer) against the test controller, an agent, an SMTP
    /// sink and the test directory (slapd on 127.0.0.1:3890, tests/services).
    /// </summary>
    [Collection("Controller")]
    public class ServerScreensTests
    {
        private readonly ControllerFixture _controller;

        public ServerScreensTests(ControllerFixture controller)
        {
            _controller = controller;
            // xUnit builds a new instance of the class for each test, so this runs before every
            // test of the class.
            SiteHost.Start(controller);
        }

        /// <summary>
        /// Resolved from the container on every access, so a service inserted into the container
        /// later is the one used.
        /// </summary>
        private IConfiguration Configuration => _controller.Container.Get<IConfiguration>();

        /// <summary>
        /// Writes the SMTP section with a host, the given port and a fixed sender. A local sink
        /// listening on that port then catches the mail, and the sender's address is the one
        /// feedback mail is expected to reach.
        /// </summary>
        private void Smtp(int port) => Configuration.Set(ConfigurationSection.Smtp, new Dictionary<string, string>
        {
            { SmtpService.Settings.Host, "127.0.0.1" },
            { SmtpService.Settings.Port, port.ToString() },
            { SmtpService.Settings.From, "Administrators <admins@example.test>" }
        });

        /// <summary>An agent as its installer registers it with the controller.</summary>
        private static string RegisterAgent(string host, int port)
        {
            // The state starts from an empty id. The id used later is the one in the registration
            // the controller returns. Its mex endpoints name a local port where nothing runs, so
            // the agent is listed as unreachable.
            var state = new AgentState(Guid.Empty, AgentStatus.Installed);
            state["AgentHost"] = host;
            state["AgentVersion"] = "12.0";
            state["RunnerMexEndpoint"] = "<EndpointReference xmlns=\"http://www.w3.org/2005/08/addressing\"><Address>http://localhost:" + port + "/RunnerService/mex</Address></EndpointReference>";
            state["DiagnosticMexEndpoint"] = "<EndpointReference xmlns=\"http://www.w3.org/2005/08/addressing\"><Address>http://localhost:" + port + "/DiagnosticService/mex</Address></EndpointReference>";
            AgentRegistration registration = null;
            // The registration is captured through the closure because the call runs inside
            // TestThreads.Run.
            TestThreads.Run(() => registration = ControllerFixture.Call(x => x.Register(state)));
            return registration.Id;
        }

        /// <summary>
        /// The Uninstalled state carries the same id parsed back into a Guid. new Guid(id) throws
        /// if the id is not in Guid form.
        /// </summary>
        private static void UnregisterAgent(string id) =>
            TestThreads.Run(() => ControllerFixture.Call(x => x.Unregister(new AgentRegistration { Id = id }, new AgentState(new Guid(id), AgentStatus.Uninstalled))));

        [Fact]
        public void AgentsAreListedWithTheirStateAndActivationIsRefusedWithoutALicence()
        {
            // Ports 1 and 2 host no runner, so both agents show as unable to connect and without a
            // licence.
            var first = RegisterAgent("agent-one", 1);
            var second = RegisterAgent("agent-two", 2);
            try
            {
                var page = AdminPage.Open("/admin/agents.aspx");
                Assert.Contains(">" + first + "</span>", page.Page.Body);
                // [\s\S]*? matches lazily across lines, so the status and licence texts must
                // follow the second agent's host name in this order.
                Assert.Matches(">agent-two</span>[\\s\\S]*?>Cannot connect</span>[\\s\\S]*?>No license available</span>", page.Page.Body);

                // Posts the Activate command of the first agent's row. Without a licence the row
                // still offers Activate and never Deactivate, which is how the refusal shows on
                // the page.
                page.PostBack(">" + first + "</span>", "Activate$" + first);
                Assert.Contains("Activate$" + first, page.Html);
                Assert.DoesNotContain("Deactivate$" + first, page.Html);

            }
            finally
            {
                // Done in finally so that a failed assertion leaves no registered agents for the
                // other tests on the shared controller.
                UnregisterAgent(first);
                UnregisterAgent(second);
            }
        }

        [Fact]
        public void TheLicenceWizardRefusesKeysWhenNoLicenceIsValid()
        {
            // An arbitrary product key is refused at the activation key step with the wizard's
            // message. Create with an empty activation key fails too, and the licence manager
            // still holds no licences afterwards.
            var page = AdminPage.Open("/admin/licenses.aspx");
            var wizard = page.Instance("LicenseWizard");
            var key = page.Callback(wizard, "GetActivationKey", new { productKey = "ABCD-EFGH-IJKL" });
            Assert.False(key.Succeeded);
            Assert.Equal("Specified product key is not valid.", key.Error);
            Assert.False(page.Callback(wizard, "Create", new { productKey = "ABCD-EFGH-IJKL", activationKey = "", licenseKey = "LICENSE" }).Succeeded);
            Assert.Empty(_controller.Container.Get<QuaveRen.Server.Licensing.ILicenseManager>().GetLicenses());
        }

        [Fact]
        public void SiteAndSmtpSettingsAreSavedAfterTheirChecks()
        {
            var site = AdminPage.Open("/admin/settings.aspx");
            // The invalid URL must bring back the page's validation message. The second, valid
            // submit is saved, and the values are read back from the configuration.
            site.Submit(new Dictionary<string, string> { { "_notificationUrl", "not a url" }, { "_previewMode", "HTML5" }, { "_submit", "Save" } });
            Assert.Contains("The URL is not valid.", site.Page.Body);
            site.Submit(new Dictionary<string, string> { { "_notificationUrl", "http://127.0.0.1/reports" }, { "_isEveryoneDisabled", "on" }, { "_previewMode", "HTML5" }, { "_submit", "Save" } });
            var settings = Configuration.Get(ConfigurationSection.SiteSettings);
            Assert.Equal("http://127.0.0.1/reports", settings["NotificationLinkUrl"]);
            Assert.Equal("HTML5", settings["PreviewMode"]);
            // Compared without regard to case, so either casing of True passes.
            Assert.Equal(bool.TrueString, settings["IsEveryoneRoleDisabled"], StringComparer.OrdinalIgnoreCase);

            var smtp = AdminPage.Open("/admin/smtp.aspx");
            // The save button's name and value are scraped from the page so the post names it as a
            // browser would. The regex takes the first submit input it finds.
            var save = Regex.Match(smtp.Page.Body, "type=\"submit\" name=\"([^\"]+)\" value=\"([^\"]+)\"");
            Func<string, Dictionary<string, string>> fields = port => new Dictionary<string, string>
            {
                { "Host", "127.0.0.1" }, { "Port", port }, { "SenderEmail", "reports@example.test" }, { "SenderName", "Reports" },
                { save.Groups[1].Value, save.Groups[2].Value }
            };
            // A port that is not a number must be refused and must not reach the configuration.
            // TryGetValue keeps the check from throwing when no port is stored yet.
            smtp.Submit(fields("x25"));
            Assert.Contains("must be a number", smtp.Page.Body);
            Assert.NotEqual("2525", Configuration.Get(ConfigurationSection.Smtp).TryGetValue(SmtpService.Settings.Port, out var none) ? none : null);
            // Reloaded so the valid submit starts from a fresh form instead of the failed
            // postback.
            smtp.Reload();
            // A successful save answers with a 302 redirect. The sender name and address are
            // stored together in the From setting.
            smtp.Submit(fields("2525"), 302);
            var saved = Configuration.Get(ConfigurationSection.Smtp);
            Assert.Equal("2525", saved[SmtpService.Settings.Port]);
            Assert.Equal("Reports <reports@example.test>", saved[SmtpService.Settings.From]);
        }

        /// <summary>Posts the security provider screen's apply; the site's restart may cut the answer off.</summary>
        private static void Apply(AdminPage page, string control, string argument)
        {
            try
            {
                // A WebException is swallowed because the restart may drop the connection before
                // any answer. Callers check the stored configuration instead of the response.
                page.Submit(new Dictionary<string, string> { { "__EVENTTARGET", control }, { "__EVENTARGUMENT", argument } }, 0);
            }
            catch (System.Net.WebException)
            {
            }
        }

        /// <summary>
        /// Waits until the site's domain is unloaded (its listener closes: the connection is refused)
        /// and the host has started the site again; until then a request may be cut off by the unload.
        /// </summary>
        private static void WaitForRestart()
        {
            // Maps a refused connection to 0, any other web error to -1, and an answer to its
            // status. So 0 means the listener is down and 200 means the site serves its stylesheet
            // again.
            Func<int> status = () =>
            {
                try
                {
                    return new SiteClient().Get("/admin/admin.css").Status;
                }
                catch (System.Net.WebException e)
                {
                    return e.Status == System.Net.WebExceptionStatus.ConnectFailure ? 0 : -1;
                }
            };
            // Polls every 50 ms for up to 30 seconds until the listener goes down. If the restart
            // is quick enough to be missed, the loop simply times out, and the next wait still
            // requires a 200.
            var until = DateTime.Now.AddSeconds(30);
            while (status() != 0 && DateTime.Now < until)
                System.Threading.Thread.Sleep(50);
            // Then waits up to 60 seconds for the site to answer 200.
            Assert.True(ControllerFixture.Eventually(() => status() == 200, 60000));
        }

        [Fact]
        public void TheSecurityProviderIsTestedAndSwitchedToLdapAndBack()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var page = AdminPage.Open("/admin/securityprovider.aspx");
                var control = page.Instance("SecurityProviderConfigControl");
                // This factory name is compared with the value the controller stores after apply.
                const string ldap = "QuaveRen.Server.ActiveDirectorySecurityProvider.OpenLdapSecurityProviderFactory";
                // The plug-ins of the site's registry (web.config's SecurityProvidersPath).
                Assert.Contains("value=\"" + ldap + "\"", page.Page.Body);
                Assert.Contains("value=\"QuaveRen.Server.ActiveDirectorySecurityProvider.ActiveDirectorySecurityProviderFactory\"", page.Page.Body);
                // The settings take the form the screen's script sends: a JSON array of Key/Value
                // objects whose $provider entry names the factory. The server URL points at the
                // test directory.
                var settings = new JArray(new[]
                {
                    new[] { "$provider", ldap },
                    new[] { "LDAP Server URL", "ldap://127.0.0.1:3890/dc=example,dc=org" },
                    new[] { "LDAP Admin User", "cn=admin,dc=example,dc=org" },
                    new[] { "LDAP Admin Password", "admin" },
                    new[] { "ARS Admin Groups", "ReportAdmins" },
                    new[] { "User Name Attribute", "uid" },
                    new[] { "User Display Name Attribute", "" },
                    new[] { "User Email Attribute", "" },
                    new[] { "Use member chain rule group search", "false" }
                }.Select(x => new JObject { { "Key", x[0] }, { "Value", x[1] } }));
                // Runs the provider's test command with a login and password and returns its
                // testResult text. That text holds the outcome and, on success, the user's mail
                // address.
                Func<string, string> test = password => (string)page.Callback(control, "testProvider", new
                {
                    testLogin = "alice",
                    testPassword = password,
                    testProviderSettings = new JObject { { "CommandName", "test" }, { "CommandArgs", settings } }.ToString()
                })["testResult"];

                Assert.Contains("Authentication failed", test("wrong"));
                var result = test("wonderland");
                Assert.Contains("Authentication successful", result);
                Assert.Contains("alice@example.org", result);

                // Apply: the provider and its settings go to the controller, the site signs out and
                // restarts (apply saves its web.config again); the restart may cut the answer short
                // (the redirect to the login page), so any answer will do.
                Apply(page, control, new JObject { { "CommandName", "apply" }, { "CommandArgs", settings } }.ToString());
                // The provider reaches the controller's SecurityProvider section even when the
                // answer was cut off.
                Assert.Equal(ldap, Configuration.Get(ConfigurationSection.SecurityProvider)["ProviderFactory"]);

                // The site restarts (apply saves its web.config again).
                WaitForRestart();
                // A fresh page is opened once the restarted site answers again.
                page = AdminPage.Open("/admin/securityprovider.aspx");
                // Sets the provider back to $intrinsic inside the licensed scope, followed by
                // another restart that must finish before the test ends.
                Apply(page, control, "{\"CommandName\":\"apply\",\"CommandArgs\":[{\"Key\":\"$provider\",\"Value\":\"$intrinsic\"}]}");
                Assert.Equal("$intrinsic", Configuration.Get(ConfigurationSection.SecurityProvider)["ProviderFactory"]);
                WaitForRestart();
            }
        }
    
        [Fact]
        public void DiagnosticsShowEachCategoryMailTheSmtpTestAndDownload()
        {
            using (var sink = new SmtpSink())
            {
                // SMTP points at the sink so the diagnostics' test mail can be caught.
                Smtp(sink.Port);
                var page = AdminPage.Open("/admin/diagnostics.aspx");
                // Reloads the page for up to 120 seconds until the categories render, since they
                // appear only once the diagnostics have run.
                Assert.True(ControllerFixture.Eventually(() => { page.Reload(); return page.Page.Body.Contains("diagnostic-category"); }, 120000));
                foreach (var category in new[] { "Web site", "Services", "Storage" })
                    Assert.Contains(">" + category + "</div>", page.Page.Body);
                // The page reports a test message to the admin's address, and the sink must
                // receive it there within 30 seconds.
                Assert.Contains("A test message was sent to " + SiteHost.Admin + "@example.test.", page.Page.Body);
                Assert.NotNull(sink.WaitForMessage(TimeSpan.FromSeconds(30)));
                Assert.Contains(SiteHost.Admin + "@example.test", sink.Recipients);

                var zip = page.Download("/admin/diagnostics.aspx?download=zip");
                // Only the leading PK signature is checked, which every zip file starts with.
                Assert.StartsWith("PK", zip);
            }
        }

        [Fact]
        public void FeedbackIsMailedToTheAdministrators()
        {
            var page = AdminPage.Open("/admin/feedback.aspx");
            var dialog = page.Instance("SubmitFeedbackDialog");
            // Emptying the SMTP section makes the first send fail, because no bug tracker is set
            // either.
            Configuration.Set(ConfigurationSection.Smtp, new Dictionary<string, string>());
            // Neither the mail (no SMTP settings) nor the bug tracker (none set) takes it.
            Assert.False(page.Callback(dialog, "Send", new { feedback = "Nice", email = "user@example.test" }).Succeeded);

            using (var sink = new SmtpSink())
            {
                Smtp(sink.Port);
                // With SMTP pointing at the sink the send succeeds. The mail goes only to the
                // address configured as sender in Smtp, not to the submitter's address.
                Assert.True(page.Callback(dialog, "Send", new { feedback = "The schedules page is great.", email = "user@example.test" }).Succeeded);
                var mail = sink.WaitForMessage(TimeSpan.FromSeconds(30));
                Assert.Contains("The schedules page is great.", mail);
                Assert.Equal(new[] { "admins@example.test" }, sink.Recipients);
            }
        }

        private const string AuditServer = "Host=127.0.0.1;Port=54329;Username=quaveren;Password=quaveren;Database=";

        /// <summary>
        /// Runs each statement in turn as its own command over one connection, and collects every
        /// row of every result as its fields joined by "|". Statements with no result set, such as
        /// DROP or CREATE, add no rows.
        /// </summary>
        private static List<string> Audit(string database, params string[] statements)
        {
            var rows = new List<string>();
            using (var connection = new Npgsql.NpgsqlConnection(AuditServer + database))
            {
                connection.Open();
                foreach (var statement in statements)
                    using (var command = new Npgsql.NpgsqlCommand(statement, connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            return rows;
        }

        [Fact]
        public void TheAuditDatabaseGetsItsSchemaAndAuditingIsToggled()
        {
            // An empty PostgreSQL database (tests/services) becomes the audit database.
            const string database = "screens_audit_test";
            // Starts each run from an empty database. WITH (FORCE) ends other sessions on it so
            // the drop is not blocked.
            Audit("quaveren", "DROP DATABASE IF EXISTS " + database + " WITH (FORCE)", "CREATE DATABASE " + database);
            // The connection string uses the site's form, with a provider key that the stored
            // DataProvider is later compared against.
            var connection = "provider=POSTGRESQL;server=127.0.0.1;port=54329;database=" + database + ";user id=quaveren;password=quaveren;";
            // The current licence manager is kept so that finally can restore it.
            var licences = _controller.Container.Get<QuaveRen.Server.Licensing.ILicenseManager>();
            var page = AdminPage.Open("/admin/audit.aspx");
            var control = page.Instance("AuditConfigurationControl");
            try
            {
                // The days value is checked first, so this error appears even though no licence is
                // present.
                Assert.Equal("The number of days to store auditing information is invalid.",
                    page.Callback(control, "Connect", new { expiresAfter = "x", connectionString = connection }).Error);
                // Auditing needs a licence; the test controller has none.
                Assert.Equal("No license", page.Callback(control, "Connect", new { expiresAfter = "30", connectionString = connection }).Error);

                // Remove then Insert replaces the registered licence manager with one that lets
                // auditing connect.
                _controller.Container.Remove<QuaveRen.Server.Licensing.ILicenseManager>();
                _controller.Container.Insert<QuaveRen.Server.Licensing.ILicenseManager>(new FullLicenseManager());
                // The database has none of the audit tables: the screen asks before creating them.
                var connect = page.Callback(control, "Connect", new { expiresAfter = "30", connectionString = connection });
                Assert.True(connect.Succeeded, connect.Error);
                // needsConfirmation true means tables are missing. Nothing is created until
                // CreateAuditDatabaseSchema is called.
                Assert.True((bool?)connect["needsConfirmation"] == true, connect.Json.ToString());
                var create = page.Callback(control, "CreateAuditDatabaseSchema");
                Assert.True(create.Succeeded, create.Error);
                // ORDER BY 1 sorts by table name so the list compares in a fixed order.
                var tables = Audit(database, "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public' ORDER BY 1");
                Assert.Equal(new[] { "OperationInfo", "RequestInfo", "SemanticAttribute", "ServiceRecord" }, tables);
                // Connecting again finds the schema in place (the model upload was audited, see below).
                connect = page.Callback(control, "Connect", new { expiresAfter = "30", connectionString = connection });
                // needsConfirmation false: the tables created above are found.
                Assert.True((bool?)connect["needsConfirmation"] == false, connect.Json.ToString());
                // Connecting has turned auditing on, with the 30 days and the provider taken from
                // the connection string.
                var audit = new AuditConfiguration(Configuration);
                Assert.True(audit.IsTurnedOn);
                Assert.Equal(30, audit.ExpiresAfter);
                Assert.Equal("POSTGRESQL", audit.DataProvider);

                // Each toggle is saved at once and is read back through a new AuditConfiguration.
                Assert.True(page.Callback(control, "ToggleAuditing", new { isTurnedOn = false }).Succeeded);
                Assert.False(new AuditConfiguration(Configuration).IsTurnedOn);
                Assert.True(page.Callback(control, "ToggleAuditing", new { isTurnedOn = true }).Succeeded);
                Assert.True(new AuditConfiguration(Configuration).IsTurnedOn);
                // The auditing service writes its records on a pool thread.
                const string toggles = "SELECT \"Details\", \"User\" FROM \"ServiceRecord\" WHERE \"ActionType\" = 'ToggleAuditing' ORDER BY \"Date\"";
                // Waits for both toggle records. The result of Eventually is not asserted; the
                // exact comparison on the next line fails if the records never arrive.
                ControllerFixture.Eventually(() => Audit(database, toggles).Count == 2);
                Assert.Equal(new[] { "Turned OFF|" + SiteHost.Admin, "Turned ON|" + SiteHost.Admin }, Audit(database, toggles));
                // Each OperationInfo row comes back as ActionType|ResourceType|ResourceName.
                Assert.Contains("Upload|Model|Audit", Audit(database, "SELECT \"ActionType\", \"ResourceType\", \"ResourceName\" FROM \"OperationInfo\""));
            }
            finally
            {
                // Whatever failed above, auditing is turned off, the kept licence manager is put
                // back and the database is dropped.
                new AuditConfiguration(Configuration) { IsTurnedOn = false }.Save();
                _controller.Container.Remove<QuaveRen.Server.Licensing.ILicenseManager>();
                _controller.Container.Insert(licences);
                Audit("quaveren", "DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
        }

        [Fact]
        public void TheAgentInstallerIsDownloaded()
        {
            // Without a sign-in, the installer URL redirects to the login page.
            Assert.EndsWith("/admin/login", new SiteClient().Get("/admin/agentinstaller.aspx").Location);
            var page = AdminPage.Open("/admin/dashboard.aspx");
            Assert.Contains("agentinstaller.aspx", page.Page.Body);
            // The download must be exactly as long as the built agent executable under build/bin.
            // Only the length is compared.
            var agent = File.ReadAllBytes(Path.Combine(CoreTestHelpers.RepositoryRoot(), "build", "bin", "QuaveRen.Agent.exe"));
            Assert.Equal(agent.Length, page.DownloadBytes("/admin/agentinstaller.aspx").Length);
        }
}
}
