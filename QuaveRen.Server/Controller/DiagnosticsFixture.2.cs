/*
 * Runs the controller's diagnostic checks. They cover the license state of the controller, of
 * every installed license and of each agent, plus environment details read from the executable's
 * configuration and the runner configuration file. They also cover the connectivity, registration
 * and version of registered agents, and a parallel remote diagnosis of each consumable agent.
 * Every test method carries a DiagnosticTest attribute with a category, and those marked
 * AreParametersRequired receive their services as arguments. Results are reported through
 * DiagAssert: That and RecordThat for pass/fail checks, Warning and Information for notes, and
 * Populate for a prebuilt test or a collection of items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Controller.Remoting;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Remoting.Runner;
using Configuration = System.Configuration.Configuration;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using ConfigurationUserLevel = System.Configuration.ConfigurationUserLevel;
using SR = QuaveRen.Server.Controller.Resources.SR;

namespace QuaveRen.Server.Controller
{
    /// <summary>
    /// Diagnostics fixture for the service Controller.
    /// </summary>
    public class DiagnosticsFixture
    {
        /// <summary>
        /// Read from resources once per instance and used only in the controller license messages.
        /// </summary>
        private readonly string ProductName = SR.ProductName;

        #region Licensing

        /// <summary>
        /// Controller product license.
        /// </summary>
        [DiagnosticTest(Category = Categories.Licensing, AreParametersRequired = true)]
        public void DiagnoseProductLicense(ILicenseManager licenseManager)
        {
            // The controller license is looked up by the controller's own subject id. A null
            // result is treated as Invalid with an empty key, so the check fails instead of
            // throwing.
            var license = licenseManager.GetLicenseInfo(SubjectFactory.GetControllerId());
            var status = license != null ? license.Status : LicenseStatus.Invalid;
            var key = license != null ? FormatProductKey(license.SerialKey) : "";
            // Both Activated and About count as licensed, so a license that is about to expire
            // still passes this check.
            var isLicensed = IsLicensed(status);

            var message = DiagMessage.Create("Diag_ProductIsLicensed", ProductName, key);
            // The first message is used on success and the second on failure; the failure text
            // carries only the product name, not the key.
            DiagAssert.That(isLicensed, message, DiagMessage.Create("Diag_NotLicensed", ProductName));
        }

        /// <summary>
        /// Licenses.
        /// </summary>
        [DiagnosticTest(Category = Categories.Licensing, AreParametersRequired = true)]
        public void DiagnoseLicenses(ILicenseManager licenseManager)
        {
            // Materialised once so that the emptiness check and the loop work on the same set.
            var licenses = licenseManager.GetLicenses().ToArray();
            if (licenses.Length == 0)
            {
                // With no licenses at all this method adds no aggregated test of its own.
                return;
            }

            // Aggregated test status. Use the least valuable test status among the licenses.
            var status = DiagnosticTestStatus.Success;

            // Holds one detail line per license, in the order the manager returned them.
            var details = new List<DiagMessage>();
            // The aggregated status only gets worse. Failure overwrites anything, while Warning
            // replaces only Success. Example: Activated, then About with 5 days left, then Expired
            // gives Success, Warning, Failure; a later Activated never restores Success.
            foreach (var l in licenses)
            {
                var name = FormatProductName(l.Package);
                var key = FormatProductKey(l.SerialKey);
                DiagMessage result;
                switch (l.Status)
                {
                    case LicenseStatus.Activated:
                        result = DiagMessage.Create("Diag_LicenseActivated", key, name);
                        break;
                    case LicenseStatus.Expired:
                        result = DiagMessage.Create("Diag_LicenseExpired", key, name);
                        status = DiagnosticTestStatus.Failure;
                        break;
                    case LicenseStatus.About:
                        result = DiagMessage.Create("Diag_LicenseExpiresSoon", key, name, l.DaysLeft);
                        // The expires-soon message is shown for every About license. With 8 days
                        // left the status stays Success, while with 7 or fewer it becomes Warning
                        // unless a Failure was already recorded.
                        if (l.DaysLeft <= 7 && status == DiagnosticTestStatus.Success)
                        {
                            status = DiagnosticTestStatus.Warning;
                        }

                        break;
                    case LicenseStatus.Invalid:
                        result = DiagMessage.Create("Diag_LicenseInvalid", key, name);
                        status = DiagnosticTestStatus.Failure;
                        break;
                    // Any status outside these four aborts the whole test with an exception
                    // instead of producing a detail line.
                    default: throw new InvalidOperationException("Invalid license status");
                }

                details.Add(result);
            }

            {
                // A single test summarises all licenses, with the per-license lines attached as
                // its detail.
                var message = status == DiagnosticTestStatus.Success
                          ? DiagMessage.Create("Diag_LicensesAreValid")
                          : DiagMessage.Create("Diag_LicensesAreNotValid");
                DiagAssert.Populate(
                    new DiagnosticTest(
                        status,
                        message,
                        new Detail(details.ToArray())));
            }
        }

        /// <summary>
        /// Agent licenses.
        /// </summary>
        [DiagnosticTest(Category = Categories.Licensing, AreParametersRequired = true)]
        internal void DiagnoseAgentLicenses(ILicenseManager licenseManager, IAgentStateProvider agentStateProvider)
        {
            // Each agent state produces its own pass/fail result.
            foreach (var state in agentStateProvider.QueryStates())
            {
                // When the state has no AgentHost entry, server stays null and is printed as an
                // empty string in both messages.
                state.TryGetValue("AgentHost", out string server);
                // Agent licenses are keyed by the agent state id, in the same way the controller
                // license is keyed by the controller id.
                var license = licenseManager.GetLicenseInfo(state.Id);
                var status = license != null ? license.Status : LicenseStatus.Invalid;
                var key = license != null ? FormatProductKey(license.SerialKey) : "";
                var isLicensed = IsLicensed(status);

                var message = DiagMessage.Create("Diag_AgentIsLicensed", state.Id, key, server ?? "");
                DiagAssert.That(isLicensed, message, DiagMessage.Create("Diag_AgentIsNotLicensed", state.Id, server ?? ""));
            }
        }

        /// <summary>
        /// Shared by the controller and agent checks so that both accept the same statuses as
        /// licensed.
        /// </summary>
        private static bool IsLicensed(LicenseStatus licenseStatus)
        {
            return licenseStatus == LicenseStatus.Activated || licenseStatus == LicenseStatus.About;
        }
        #endregion Licensing

        #region Environment

        /// <summary>
        /// Provides information about the environment.
        /// </summary>
        [DiagnosticTest(Category = Categories.Environment)]
        public void Information()
        {
            // Runtime information is reported first, before the configuration lookups below that
            // can throw.
            EnvironmentFixture.RuntimeInformation();

            // Opens the configuration of the running executable itself, not a user-level file.
            var exeConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var sm = exeConfiguration.GetSectionGroup("system.serviceModel") as ServiceModelSectionGroup;
            if (sm == null)
            {
                // A missing serviceModel group ends the test with an exception rather than a
                // reported failure.
                throw new Exception("Could not find system.serviceModel section.");
            }

            // The controller's service element is found by the full type name of
            // ControllerServiceImpl. If several elements match, only the first is used.
            var controller = sm.Services.Services.Cast<ServiceElement>()
                               .FirstOrDefault(service => service.Name == typeof(ControllerServiceImpl).FullName);
            if (controller == null)
            {
                throw new Exception("Could not find Controller configuration.");
            }

            // Every configured base address is collected and then joined with the resource
            // delimiter into a single information line.
            var addresses = controller.Host.BaseAddresses.Cast<BaseAddressElement>()
                                      .Select(address => address.BaseAddress).ToArray();

            // ControllerHostAddresses
            DiagAssert.Information(DiagMessage.Create("Diag_ControllerHostAddresses",
                                           string.Join(SR.Diag_ControllerAddressesDelim, addresses)));
        }

        /// <summary>
        /// Provides information about the user under which the controller is running.
        /// </summary>
        [DiagnosticTest(Category = Categories.System)]
        public void User()
        {
            // Delegates to the shared environment helper, using the controller's own message keys.
            EnvironmentFixture.CurrentUser("ControllerUserDescription", "ControllerUserInformation");
        }

        /// <summary>
        /// Checks the logging information.
        /// </summary>
        [DiagnosticTest(Category = Categories.System)]
        public void Log()
        {
            // Log information is gathered relative to the process's current directory.
            EnvironmentFixture.GatherLogInformation("ControllerLogDescription", Environment.CurrentDirectory);
        }
        #endregion Environment

        #region Validate runner configuration

        /// <summary>
        /// Diagnoses Runner configuration file.
        /// </summary>
        [DiagnosticTest(Category = Categories.Environment)]
        public void DiagnoseRunnersConfig()
        {
            // Declared outside the using block so the message lambda passed to Record can capture
            // it. The lambda reads the variable when it runs, so it sees the FileInfo assigned
            // below.
            FileInfo configFile = null;
            using (DiagAssert.Record(() => DiagMessage.Create("AgentConfigurationAccessible", configFile.FullName), DiagMessage.Create("AgentConfigurationAccessibleInfo")))
            {
                var path = Settings.AgentConfiguration;
                // A relative setting is resolved against the directory of the executing assembly,
                // not the current directory. For example, a relative file name ends up beside the
                // assembly.
                if (!Path.IsPathRooted(path))
                {
                    var executionPath = Assembly.GetExecutingAssembly().Location;
                    path = Path.Combine(Path.GetDirectoryName(executionPath), path);
                }

                configFile = new FileInfo(path);

                // Existence, readability and writability are recorded as three separate checks
                // under the one accessibility entry.
                DiagAssert.RecordThat(configFile.Exists, DiagMessage.Create("AgentConfigurationNotExist", configFile.FullName), DiagMessage.Create("AgentConfigurationNotExistInfo"));
                DiagAssert.RecordThat(FileAccessHelper.IsReadable(configFile), DiagMessage.Create("AgentConfigurationNotReadable"), DiagMessage.Create("AgentConfigurationNotReadableInfo"));
                DiagAssert.RecordThat(FileAccessHelper.IsWritable(configFile), DiagMessage.Create("AgentConfigurationNotWritable"), DiagMessage.Create("AgentConfigurationNotWritableInfo"));
            }
        }

        /// <summary>
        /// Diagnoses Runner accessibility.
        /// </summary>
        [DiagnosticTest(Category = Categories.Environment, AreParametersRequired = true)]
        internal void DiagnoseRunnerConnections(IAgentClientFactory factory, IAgentRegistry registry)
        {
            // Counts consumable agents so that a warning can be issued when none exist.
            var runners = 0;
            foreach (var agent in registry.Query(x => x.Where(agent => agent.IsConsumable).ToArray()))
            {
                runners++;
                var agentId = agent.Id;
                // Declared outside the try so the finally block can dispose a client that was
                // created even if opening it failed.
                IRunnerServiceChannel client = null;
                try
                {
                    using (DiagAssert.Record(() => DiagMessage.Create("RunnerAccesible", agent.RunnerMexEndpoint.Uri), DiagMessage.Create("RunnerAccesibleInfo")))
                    {
                        // Creation and opening are passed as lambdas, so a failure in either is
                        // recorded under its own message instead of escaping the test.
                        DiagAssert.RecordThat(() => client = factory.Create<IRunnerServiceChannel>(agentId), DiagMessage.Create("RunnerClientInitializationError"), DiagMessage.Create("SR.RunnerClientInitializationErrorInfo"));
                        DiagAssert.RecordThat(() => client.Open(), DiagMessage.Create("RunnerNotAccesible", agent.RunnerMexEndpoint.Uri), DiagMessage.Create("RunnerNotAccesibleInfo"));
                    }
                }
                finally
                {
                    // The channel is disposed through IDisposable whether or not Open succeeded.
                    if (client != null)
                    {
                        ((IDisposable)client).Dispose();
                    }
                }
            }

            // Only agents with IsConsumable set are counted, so a registry holding nothing but
            // pending advertisements also triggers this warning.
            if (runners == 0)
            {
                DiagAssert.Warning(DiagMessage.Create("NoRunners"), DiagMessage.Create("NoRunnersInfo"));
            }
        }

        /// <summary>
        /// Diagnoses Agent registrations.
        /// </summary>
        [DiagnosticTest(Category = Categories.Environment, AreParametersRequired = true)]
        internal void DiagnosePendingRegistrations(IAgentRegistry registry)
        {
            // Agents that are not consumable have advertised themselves but are not registered,
            // and each one gets its own warning.
            foreach (var adverisement in registry.Query(x => x.Where(agent => !agent.IsConsumable).ToArray()))
            {
                DiagAssert.Warning(DiagMessage.Create("AgentNotRegistered", adverisement.RunnerMexEndpoint), DiagMessage.Create("AgentNotRegisteredInfo"));
            }
        }

        /// <summary>
        /// Diagnoses Agent versions of the registered agents.
        /// </summary>
        [DiagnosticTest(Category = Categories.Environment, AreParametersRequired = true)]
        internal void DiagnoseAgentVersions(IAgentRegistry registry)
        {
            // Controller assembly version
            string controllerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            foreach (var registration in registry.Query(x => x.Where(l => !controllerVersion.Equals(l.AgentVersion, StringComparison.OrdinalIgnoreCase)).ToArray()))
            {
                DiagAssert.Warning(
                    DiagMessage.Create("AgentVersionMissmatch", registration.RunnerMexEndpoint, registration.AgentVersion, controllerVersion),
                    DiagMessage.Create("AgentVersionMissmatchInfo"));
            }
        }
        #endregion Validate runner configuration

        #region Agent diagnostics
        /// <summary>
        /// Diagnoses intigration with Agents.
        /// </summary>
        [DiagnosticTest(AreParametersRequired = true)]
        internal void DiagnoseRunners(IAgentClientFactory factory, IAgentRegistry registry, IDictionary<string, string> parameters)
        {
            // A synchronized collection is used because work items on pool threads add their
            // categories concurrently.
            var items = new SynchronizedCollection<DiagnosticItem>();

            // Holds one event per queued agent; the wait loop below relies on every entry being
            // set by its work item.
            var events = new List<AutoResetEvent>();
            try
            {
                // Create a thread for every suffitient agent
                foreach (var agent in registry.Query(x => x.Where(l => l.IsConsumable).ToArray()))
                {
                    // Created unsignalled and passed to the work item as its state, so each item
                    // sets only its own event.
                    var resetEvent = new AutoResetEvent(false);
                    events.Add(resetEvent);

                    // Diagnose Agent
                    ThreadPool.QueueUserWorkItem(eventHandle =>
                    {
                        // Any exception from connecting or diagnosing becomes a Failure entry for
                        // that agent. The event is therefore still set and the wait does not hang
                        // on a failed agent.
                        var childItems = new List<DiagnosticItem>();
                        // Each agent call receives its own copy of the parameters, and null items
                        // returned by the agent are dropped.
                        try
                        {
                            // Connect to the remote Agent
                            using (var client = factory.Create<IDiagnosticServiceChannel>(agent.Id))
                            {
                                // Diagnose Agent
                                childItems.AddRange(
                                    client.Diagnose(null, new Dictionary<string, string>(parameters))
                                          .Items.Where(item => !(item is null)));
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is attached to the failure detail, so the cause of an
                            // unreachable agent stays visible in the report.
                            childItems.Add(
                                new DiagnosticTest(
                                    DiagnosticTestStatus.Failure,
                                    DiagMessage.Create("AgentDiagnosticNotAccessible", Convert.ToString(agent.RunnerMexEndpoint)),
                                    new Detail(
                                    DiagMessage.Create("AgentDiagnosticNotAccessibleInfo"),
                                    ex)));
                        }

                        // Each agent's results are grouped under a Host category named after the
                        // authority (host and port) of its mex endpoint.
                        items.Add(
                            new DiagnosticCategory(
                                DiagMessage.Create(Categories.Host.ToString(), agent.RunnerMexEndpoint.Uri.Authority),
                                childItems));

                        ((AutoResetEvent)eventHandle).Set();

                    }, resetEvent);
                }

                if (events.Count > 0)
                {
                    // Blocks until every queued agent check has signalled its event, one at a
                    // time, so any number of agents can be waited on. Each work item
                    // sets its event after adding its category, so all results are in the
                    // collection before Populate runs.
                    foreach (var waitEvent in events)
                    {
                        // WaitOne has no timeout, so the test takes as long as the slowest agent
                        // call.
                        waitEvent.WaitOne();
                    }
                }
            }
            finally
            {
                // Running Populate in finally means that categories already gathered are still
                // reported if querying or queuing throws part way through.
                DiagAssert.Populate(items);
            }
        }
        #endregion

        #region Private helpers

        /// <summary>
        /// Returns the string presentation of the <see cref="PackageCode"/>.
        /// </summary>
        /// <param name="package">
        /// The package code.
        /// </param>
        /// <returns>
        /// The string presentation of the <see cref="PackageCode"/>.
        /// </returns>
        private static string FormatProductName(PackageCode package)
        {
            // Only these three package codes have display names. Any other code throws, and in
            // DiagnoseLicenses that aborts the whole test.
            switch (package)
            {
                case PackageCode.Trial: return SR.TypeEditionTrial;
                case PackageCode.Core: return SR.TypeEditionCore;
                case PackageCode.Designer: return SR.TypeEditionDesigner;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Adds a delimeter to the product key.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// The copy of the <paramref name="key"/> parameter with delimiters.
        /// </returns>
        private static string FormatProductKey(string key)
        {
            // Adds a dash after every fourth character except the last. For example,
            // "ABCDEFGHIJKL" gives "ABCD-EFGH-IJKL", "ABCDEFGHIJ" gives "ABCD-EFGH-IJ", "ABCDEFGH"
            // has no trailing dash and an empty key stays empty.
            var copy = key.Select((c, i) =>
                i + 1 == key.Length || (i + 1) % 4 != 0 ? new[] { c } : new[] { c, '-' });
            // The per-character arrays are flattened back into one string in their original order.
            var result = new string(copy.SelectMany(x => x).ToArray());
            return result;
        }
        #endregion Private helpers
    }
}
