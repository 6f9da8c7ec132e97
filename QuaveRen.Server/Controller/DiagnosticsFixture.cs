/*
 * Runs diagnostic checks on the controller and its agents, and reports each result through
 * DiagAssert instead of returning values. The license tests treat a missing license as invalid and
 * show a masked serial key. The information tests read the WCF configuration, the runner
 * configuration file and the agent registry. DiagnoseRunners asks each consumable agent in
 * parallel for its own diagnostics and merges them as one category per agent. The tagged methods
 * do not depend on one another, and each one takes the services it needs as arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Configuration;
using System.Threading;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Controller.Management;
using QuaveRen.Server.Controller.Remoting;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Remoting.Runner;
using TeslaDb.Client;

namespace QuaveRen.Server.Controller
{
    /// <summary>
    /// Diagnostic system entrance point.
    /// </summary>
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once ClassCanBeSealed.Global
    public class DiagnosticsFixture
    {
        /// <summary>
        /// Represents the controller product name.
        /// </summary>
        private readonly string ProductName = Resources.SR.ProductName;

        /// <summary>
        /// Checks whether product license valid.
        /// </summary>
        [DiagnosticTest(Category = Categories.LicenseInformation,
            AreParametersRequired = true)]
        // ReSharper disable once UnusedMember.Global
        public void DiagnoseProductLicense(ILicenseManager licenseManager)
        {
            // A missing license record counts as Invalid, so it is reported as not licensed
            // instead of throwing.
            var licenseInfo = licenseManager.GetLicenseInfo(SubjectFactory.GetControllerId());
            var licenseStatus = licenseInfo?.Status ?? LicenseStatus.Invalid;
            var productKey = licenseInfo == null ? string.Empty : FormatProductKey(licenseInfo.SerialKey);

            // Trial counts as licensed and only changes which success message is shown.
            DiagAssert.That(IsLicensed(licenseStatus),
                DiagMessage.Create(
                    !IsEvaluation(licenseStatus) ? "Diag_ProductIsLicensed" : "Diag_ProductIsLicensedAsEvaluation",
                    ProductName, productKey),
                DiagMessage.Create("Diag_NotLicensed", ProductName));
        }

        /// <summary>
        /// Runs one license assertion for each agent state, so a single unlicensed agent fails only
        /// its own entry. The license lookup uses the agent's Id, not its host. The host only
        /// labels the message, and an empty string replaces it when the state has no "AgentHost"
        /// entry.
        /// </summary>
        [DiagnosticTest(Category = Categories.LicenseInformation,
            AreParametersRequired = true)]
        internal void DiagnoseAgentLicenses(ILicenseManager licenseManager, IAgentStateProvider agentStateProvider)
        {
            foreach (var agentState in agentStateProvider.QueryStates())
            {
                agentState.TryGetValue("AgentHost", out var agentHost);

                var licenseInfo = licenseManager.GetLicenseInfo(agentState.Id);
                var licenseStatus = licenseInfo?.Status ?? LicenseStatus.Invalid;
                var productKey = licenseInfo == null ? string.Empty : FormatProductKey(licenseInfo.SerialKey);

                DiagAssert.That(IsLicensed(licenseStatus),
                    DiagMessage.Create("Diag_AgentIsLicensed", agentState.Id, productKey, agentHost ?? string.Empty),
                    DiagMessage.Create("Diag_AgentIsNotLicensed", agentState.Id, agentHost ?? string.Empty));
            }
        }

        /// <summary>
        /// Activated and Trial pass; every other status, including Invalid, fails.
        /// </summary>
        private static bool IsLicensed(LicenseStatus licenseStatus)
        {
            return licenseStatus == LicenseStatus.Activated || licenseStatus == LicenseStatus.Trial;
        }

        /// <summary>
        /// Only Trial counts as an evaluation, so Activated picks the plain licensed message in
        /// DiagnoseProductLicense.
        /// </summary>
        private static bool IsEvaluation(LicenseStatus licenseStatus)
        {
            return licenseStatus == LicenseStatus.Trial;
        }

        /// <summary>
        /// Dumps controller process information.
        /// </summary>
        [DiagnosticTest(Category = Categories.Information)]
        // ReSharper disable once UnusedMember.Global
        public void Information()
        {
            // Runtime details are dumped before the configuration lookups below, so they are still
            // reported if those lookups throw.
            EnvironmentFixture.RuntimeInformation();

            // Reads the configuration of the running executable, not a user-level file; a missing
            // system.serviceModel group fails the test with an exception.
            var serviceModelSection = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                .GetSectionGroup("system.serviceModel") as ServiceModelSectionGroup;
            if (serviceModelSection == null)
            {
                throw new Exception("Could not find system.serviceModel section.");
            }

            // Finds the controller service entry by matching its configured name against the full
            // type name of ControllerServiceImpl.
            var controllerConfig =
                serviceModelSection.Services.Services.Cast<ServiceElement>().FirstOrDefault(
                    service => service.Name == typeof(Remoting.ControllerServiceImpl).FullName);
            if (controllerConfig == null)
            {
                throw new Exception("Could not find Controller configuration.");
            }

            // Every configured base address is listed, joined with the resource delimiter, so a
            // host with several bindings shows all of them in one message.
            var addresses =
                controllerConfig.Host.BaseAddresses.Cast<BaseAddressElement>()
                    .Select(address => address.BaseAddress)
                    .ToArray();
            DiagAssert.Information(
                DiagMessage.Create("Diag_ControllerHostAddresses",
                    string.Join(Resources.SR.Diag_ControllerAddressesDelim, addresses)));
        }

        /// <summary>
        /// Dumps running user information.
        /// </summary>
        [DiagnosticTest(Category = Categories.Trace)]
        // ReSharper disable once UnusedMember.Global
        public void User()
        {
            EnvironmentFixture.CurrentUser("ControllerUserDescription", "ControllerUserInformation");
        }

        /// <summary>
        /// Dumps log files.
        /// </summary>
        [DiagnosticTest(Category = Categories.Trace)]
        // ReSharper disable once UnusedMember.Global
        public void Log()
        {
            // The controller's logs are looked up in the process's current directory.
            EnvironmentFixture.GatherLogInformation("ControllerLogDescription", Environment.CurrentDirectory);
        }

        /// <summary>
        /// Checks the runners config file is exist and accessible for reading and writing.
        /// </summary>
        [DiagnosticTest(Category = Categories.Information)]
        // ReSharper disable once UnusedMember.Global
        public void DiagnoseRunnersConfig()
        {
            // Declared before the Record block because the title lambda reads configFile.FullName
            // later, after the assignment below; the title is built from a factory for this
            // reason.
            FileInfo configFile = null;

            using (
                DiagAssert.Record(
                    () => DiagMessage.Create("AgentConfigurationAccessible", configFile.FullName),
                    DiagMessage.Create("AgentConfigurationAccessibleInfo")))
            {
                string configFilePath = Settings.AgentConfiguration;
                // A relative setting is resolved against the folder of the executing assembly, not
                // the current directory. For example, "runners.config" becomes that folder plus
                // "runners.config".
                if (!Path.IsPathRooted(configFilePath))
                {
                    configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        configFilePath);
                }

                configFile = new FileInfo(configFilePath);

                // Existence, readability and writability are recorded as separate checks under one
                // heading, so each failure has its own message.
                DiagAssert.RecordThat(configFile.Exists,
                    DiagMessage.Create("AgentConfigurationNotExist", configFile.FullName),
                    DiagMessage.Create("AgentConfigurationNotExistInfo"));

                DiagAssert.RecordThat(FileAccessHelper.IsReadable(configFile),
                    DiagMessage.Create("AgentConfigurationNotReadable"),
                    DiagMessage.Create("AgentConfigurationNotReadableInfo"));

                DiagAssert.RecordThat(FileAccessHelper.IsWritable(configFile),
                    DiagMessage.Create("AgentConfigurationNotWritable"),
                    DiagMessage.Create("AgentConfigurationNotWritableInfo"));
            }
        }

        /// <summary>
        /// Checks the runners are accessible.
        /// </summary>
        [DiagnosticTest(Category = Categories.Information, AreParametersRequired = true)]
        // ReSharper disable once UnusedMember.Global
        internal void DiagnoseRunnerConnections(IAgentClientFactory factory, IAgentRegistry registry)
        {
            var runnersCount = 0;

            // Only consumable registrations are probed; DiagnosePendingRegistrations reports the
            // others.
            var agents =
                registry.Query(registrations => registrations.Where(x => x.IsConsumable).ToArray());

            foreach (var agent in agents)
            {
                // Counts agents as they are visited, so zero after the loop means the registry
                // returned none.
                ++runnersCount;

                var agentId = agent.Id;

                IRunnerServiceChannel client = null;
                try
                {
                    // Each agent gets its own record, labelled with its metadata endpoint, so a
                    // failure for one agent does not hide the others.
                    using (DiagAssert.Record(() => DiagMessage.Create("RunnerAccesible", agent.RunnerMexEndpoint.Uri),
                        DiagMessage.Create("RunnerAccesibleInfo")))
                    {
                        // The client is assigned inside the lambda so the creation step is
                        // recorded as its own check, separate from opening the channel.
                        DiagAssert.RecordThat(() => { client = factory.Create<IRunnerServiceChannel>(agentId); },
                            DiagMessage.Create("RunnerClientInitializationError"),
                            DiagMessage.Create("SR.RunnerClientInitializationErrorInfo"));

                        DiagAssert.RecordThat(() => { client.Open(); },
                            DiagMessage.Create("RunnerNotAccesible", agent.RunnerMexEndpoint.Uri),
                            DiagMessage.Create("RunnerNotAccesibleInfo"));
                    }
                }
                finally
                {
                    // The null check covers the case where creation failed and left client unset;
                    // the finally block disposes an opened channel even when a check fails.
                    client?.Dispose();
                }
            }

            if (runnersCount == 0)
            {
                // A registry with no consumable agents gives a warning, not a failure.
                DiagAssert.Warning(DiagMessage.Create("NoRunners"), DiagMessage.Create("NoRunnersInfo"));
            }
        }

        [DiagnosticTest(Category = Categories.Information,
            AreParametersRequired = true)]
        // ReSharper disable once UnusedMember.Local
        internal void DiagnosePendingRegistrations(IAgentRegistry registry)
        {
            // Each registration that is not yet consumable gets one warning, keyed by its
            // endpoint.
            var registrations =
                registry.Query(registrations => registrations.Where(x => !x.IsConsumable).ToArray());

            foreach (var registration in registrations)
            {
                DiagAssert.Warning(DiagMessage.Create("AgentNotRegistered", registration.RunnerMexEndpoint.Uri),
                    DiagMessage.Create("AgentNotRegisteredInfo"));
            }
        }

        [DiagnosticTest(Category = Categories.Information,
            AreParametersRequired = true)]
        // ReSharper disable once UnusedMember.Local
        internal void DiagnoseAgentVersions(IAgentRegistry registry)
        {
            var controllerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            var registrations =
                registry.Query(registrations => registrations
                    .Where(x => !controllerVersion
                        .Equals(x.AgentVersion, StringComparison.OrdinalIgnoreCase)).ToArray());

            foreach (var registration in registrations)
            {
                DiagAssert.Warning(DiagMessage.Create("AgentVersionMissmatch", registration.RunnerMexEndpoint.Uri, registration.AgentVersion, controllerVersion),
                    DiagMessage.Create("AgentVersionMissmatchInfo"));
            }
        }

        [DiagnosticTest(AreParametersRequired = true)]
        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once InconsistentNaming
        // ReSharper disable once IdentifierTypo
        internal void DiagnoseRunners(IAgentClientFactory factory, IAgentRegistry registry,
            IDictionary<string, string> parameters)
        {
            // The synchronized collection lets worker threads add results concurrently.
            var items = new SynchronizedCollection<DiagnosticItem>();

            // One event per agent; each worker signals its event when its category has been added.
            var waitHandles = new List<AutoResetEvent>();

            try
            {
                var agents =
                    registry.Query(registrations => registrations.Where(x => x.IsConsumable).ToArray());
                foreach (var agent in agents)
                {
                    // The event is passed as the work item's state and cast back inside, so each
                    // worker signals its own handle.
                    var agentEvent = new AutoResetEvent(false);
                    waitHandles.Add(agentEvent);

                    // ReSharper disable once ImplicitlyCapturedClosure
                    ThreadPool.QueueUserWorkItem(eventHandle =>
                    {
                        var diagnosticItems = new List<DiagnosticItem>();
                        try
                        {
                            // The channel is created and disposed inside the worker, so agents are
                            // queried in parallel and do not share a connection.
                            using (var client = factory.Create<IDiagnosticServiceChannel>(agent.Id))
                            {
                                // Each call gets its own copy of the parameters, so no two workers
                                // share a dictionary. Null items returned by an agent are dropped.
                                diagnosticItems.AddRange(
                                    client.Diagnose(null, new Dictionary<string, string>(parameters)).Items.Where(
                                        item => item != null));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure to reach an agent becomes a single Error test carrying
                            // the exception, so the agent still gets a category in the output.
                            diagnosticItems.Add(new DiagnosticTest(DiagnosticTestStatus.Error,
                                DiagMessage.Create("AgentDiagnosticNotAccessible", Convert.ToString(agent.RunnerMexEndpoint)),
                                new Detail(DiagMessage.Create("AgentDiagnosticNotAccessibleInfo"), ex)));
                        }

                        // The category title uses the endpoint's authority (host and port) to tell
                        // the agents apart.
                        items.Add(
                            new DiagnosticCategory(DiagMessage.Create(Categories.AgentInformation.ToString(), agent.RunnerMexEndpoint.Uri.Authority), diagnosticItems));

                        ((AutoResetEvent) eventHandle).Set();
                    }, agentEvent);
                }

                // With no consumable agents, the method returns at once; the finally block still
                // populates the empty collection.
                if (waitHandles.Count <= 0)
                {
                    return;
                }

                // Waiting on each event in turn works for any number of agents. Each wait has no
                // timeout, so the method returns only after every worker has signalled.
                var events = waitHandles.ToArray();
                foreach (var waitEvent in events)
                {
                    waitEvent.WaitOne();
                }
            }
            finally
            {
                // Runs in finally, so any results gathered are published even if the registry
                // query or queuing throws.
                DiagAssert.Populate(items);
            }
        }

        /// <summary>
        /// Maps three package codes to their edition resource strings; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string FormatProductName(PackageCode package)
        {
            switch (package)
            {
                case PackageCode.Trial:
                    return Resources.SR.TypeEditionTrial;
                case PackageCode.Core:
                    return Resources.SR.TypeEditionCore;
                case PackageCode.Designer:
                    return Resources.SR.TypeEditionDesigner;
            }

            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Keeps the first four characters, replaces the next sixteen with asterisks, and inserts
        /// '-' after every fourth character except the last. For example, a 20-character key
        /// "ABCDEFGHIJKLMNOPQRST" gives "ABCD-****-****-****-****". Keys shorter than 20 characters
        /// make Remove throw.
        /// </summary>
        private static string FormatProductKey(string key)
        {
            // The check i + 1 == key.Length stops a trailing dash when the length is a multiple of
            // four.
            return new string(key.Remove(4, 16)
                .Insert(4, new string('*', 16))
                .Select((c, i) => (i + 1 == key.Length || (i + 1) % 4 != 0) ? new[] {c} : new[] {c, '-'})
                .SelectMany(x => x)
                .ToArray());
        }
    }
}
