/*
 * Runs the installer's custom actions directly against a Session whose CustomActionData holds
 * semicolon-separated fields. It then checks the config files, registry values, session properties
 * and SQLite rows the actions leave behind. xUnit builds a new instance for each test, so each
 * test gets its own temporary folder: the constructor creates it and Dispose deletes it with
 * everything inside. The static constructor points Mono's registry store at a folder beside the
 * test assembly, so HKLM and HKCR writes land there. KeepingTrialFolders wraps the trial-key test
 * so that shared folders the action creates are removed afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Custom;
using GrapeCity.License.WixAction;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace QuaveRen.Tests.Installer
{
    /// <summary>
    /// The installer's custom actions called as the Windows Installer calls them: a Session
    /// (stand-in) holding the action's CustomActionData and properties. Files, registry and SQLite
    /// database live in a temporary folder; the ports are on 127.0.0.1.
    /// </summary>
    public class InstallerActionsTests : IDisposable
    {
        /// <summary>
        /// A minimal web.config with one ReportService endpoint that has an empty address, empty
        /// behaviors and bindings, and one existing assembly 'Old'. The patch test counts its
        /// additions against this, and the malformed-data test compares the file with this exact
        /// text after a rejected run.
        /// </summary>
        private const string WebConfigText = @"<configuration>
  <system.web><compilation><assemblies><add assembly='Old'/></assemblies></compilation></system.web>
  <system.serviceModel>
    <services><service name='ReportService'><endpoint address='' binding='basicHttpBinding'/></service></services>
    <behaviors/>
    <bindings/>
  </system.serviceModel>
</configuration>";

        /// <summary>
        /// An agent config with an unrelated section already registered and empty appSettings. The
        /// patch must keep that section, and UnregisterAgent must cope with a config that holds no
        /// agent id.
        /// </summary>
        private const string AgentConfigText = @"<configuration>
  <configSections><section name='other' type='Other'/></configSections>
  <appSettings/>
</configuration>";

        /// <summary>
        /// A fresh GUID for each instance, so tests never reuse another test's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "quaveren-installer-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Shared by every Session a test creates, so all action logging goes to one in-memory
        /// writer per test instance.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        static InstallerActionsTests()
        {
            // Mono keeps HKLM and HKCR in files under MONO_REGISTRY_PATH, read at the process's first
            // registry use: point it at the build folder unless the runner already did.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                var registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mono-registry");
                if (Directory.Exists(registry))
                {
                    // Emptying the folder gives each run a blank registry, so keys left by an
                    // earlier run, such as the install date, cannot satisfy this run's assertions.
                    Directory.Delete(registry, true);
                }

                // When the runner already set the variable, its folder is used as it is and is not
                // emptied.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            }
        }

        public InstallerActionsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Only CustomActionData is set here; any other property an action reads has to be set on
        /// the returned session by the caller.
        /// </summary>
        private Session Session(string customActionData)
        {
            var session = new Session(log);
            session["CustomActionData"] = customActionData;
            return session;
        }

        /// <summary>
        /// Returns the full path inside the per-test folder, which tests pass as the first
        /// CustomActionData field.
        /// </summary>
        private string Write(string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void PatchWebConfig_AddsJsonEndpointRuntimeLimitsAssembliesAndDataProviders()
        {
            var path = Write("web.config", WebConfigText);

            // The fields are path, an empty second field, the JSON flag and the .NET 4 field.
            Assert.Equal(ActionResult.Success, PatchConfigs.PatchWebConfig(Session(path + ";;True;4.0")));

            var root = XDocument.Load(path).Root;
            // configSections must come first under configuration, ahead of system.web, so the
            // patch inserts it as the first child.
            Assert.Equal("configSections", root.Elements().First().Name.LocalName);
            // The JSON endpoint is appended after the original one, so Last() picks it.
            var endpoint = root.Element("system.serviceModel").Element("services").Element("service").Elements("endpoint").Last();
            Assert.Equal("json", (string)endpoint.Attribute("address"));
            Assert.Equal("ReportServiceJsonBinding", (string)root.Descendants("webHttpBinding").Single().Element("binding").Attribute("name"));
            Assert.Equal("JsonBehavior", (string)root.Descendants("endpointBehaviors").Single().Element("behavior").Attribute("name"));
            var runtime = root.Element("system.web").Element("httpRuntime");
            Assert.Equal("2097151", (string)runtime.Attribute("maxRequestLength"));
            Assert.Equal("2.0", (string)runtime.Attribute("requestValidationMode"));
            // The original 'Old' entry plus four added entries gives five add elements under the
            // single assemblies element.
            Assert.Equal(5, root.Descendants("assemblies").Single().Elements("add").Count());
            Assert.Contains(root.Descendants("add"), add => (string)add.Attribute("assembly") == "Old");
            Assert.Equal(2, root.Elements("location").Count());
            // The web site's data providers path climbs two folders (..\..\DataProviders), while
            // the agent's in the next test climbs one.
            Assert.Equal(@"..\..\DataProviders", (string)root.Element("quaveRen.server").Element("dataModel").Element("dataProviders").Attribute("LocationPath"));
        }

        [Fact]
        public void PatchAgentConfig_AddsDataModelSectionAndDataProviders()
        {
            var path = Write("QuaveRen.Server.Agent.exe.config", AgentConfigText);

            Assert.Equal(ActionResult.Success, PatchConfigs.PatchAgentConfig(Session(path)));

            var root = XDocument.Load(path).Root;
            var sections = root.Element("configSections");
            // The pre-existing 'other' section survives beside the new sectionGroup that holds the
            // dataModel section.
            Assert.NotNull(sections.Element("section"));
            Assert.Equal("dataModel", (string)sections.Element("sectionGroup").Element("section").Attribute("name"));
            Assert.Equal(@"..\DataProviders", (string)root.Element("quaveRen.server").Element("dataModel").Element("dataProviders").Attribute("LocationPath"));
        }

        [Fact]
        public void PatchConfigs_SecondRunChangesNothingAndDuplicateDataProvidersAreDropped()
        {
            var web = Write("web.config", WebConfigText);
            PatchConfigs.PatchWebConfig(Session(web + ";;True;4.0"));
            var once = File.ReadAllText(web);
            // Patching a second time must give identical text, so every addition has to look for
            // its own earlier result before it is made.
            Assert.Equal(ActionResult.Success, PatchConfigs.PatchWebConfig(Session(web + ";;True;4.0")));
            Assert.Equal(once, File.ReadAllText(web));

            // This config already declares the quaveRen.server group with no section inside it,
            // and it holds two dataProviders elements.
            var agent = Write("agent.config", @"<configuration>
  <configSections><sectionGroup name='quaveRen.server'/></configSections>
  <quaveRen.server><dataModel><dataProviders LocationPath='A'/><dataProviders LocationPath='B'/></dataModel></quaveRen.server>
</configuration>");
            PatchConfigs.PatchAgentConfig(Session(agent));
            once = File.ReadAllText(agent);
            PatchConfigs.PatchAgentConfig(Session(agent));
            Assert.Equal(once, File.ReadAllText(agent));

            var root = XDocument.Load(agent).Root;
            // After two runs only the first dataProviders element ('A') remains, and the empty
            // group has gained its dataModel section.
            Assert.Equal("A", (string)root.Descendants("dataProviders").Single().Attribute("LocationPath"));
            Assert.Equal("dataModel", (string)root.Element("configSections").Element("sectionGroup").Element("section").Attribute("name"));
        }

        [Fact]
        public void RegistryActions_PushThenPopRestoresThePropertyOnce()
        {
            var key = @"SOFTWARE\QuaveRen\Tests\" + Guid.NewGuid().ToString("N");
            // The fields are the registry key under HKLM and the name of the property whose value
            // is stored under it, in a value of the same name.
            var session = Session(key + ";INSTALLFOLDER");
            session["INSTALLFOLDER"] = folder;

            Assert.Equal(ActionResult.Success, RegistryActions.PushPropertyToRegistry(session));
            Assert.Equal(folder, Registry.LocalMachine.OpenSubKey(key).GetValue("INSTALLFOLDER"));

            // Clearing the property first shows that Pop restores it from the registry; Pop then
            // deletes the registry value.
            session["INSTALLFOLDER"] = null;
            Assert.Equal(ActionResult.Success, RegistryActions.PopPropertyFromRegistry(session));
            Assert.Equal(folder, session["INSTALLFOLDER"]);
            Assert.Null(Registry.LocalMachine.OpenSubKey(key).GetValue("INSTALLFOLDER"));

            // The value is gone after the first pop: a second one fails and leaves the property.
            session["INSTALLFOLDER"] = "changed";
            Assert.Equal(ActionResult.NotExecuted, RegistryActions.PopPropertyFromRegistry(session));
            Assert.Equal("changed", session["INSTALLFOLDER"]);
        }

        [Fact]
        public void VerifyPortAvailability_FreePortIsAvailableAndHeldOrInvalidPortIsUnknown()
        {
            // Port 0 lets the system choose a free port, and the listener holds that port during
            // the first check.
            var holder = new TcpListener(IPAddress.Loopback, 0);
            holder.Start();
            var port = ((IPEndPoint)holder.LocalEndpoint).Port;
            try
            {
                // The fields are port, the property to set, the protocol, the value when the port
                // is free and the value when it is not. A held port gets the fifth field.
                var session = Session(port + ";RESULT;TCP;Available;Unknown");
                Assert.Equal(ActionResult.Success, PortChecker.VerifyPortAvailability(session));
                Assert.Equal("Unknown", session["RESULT"]);
            }
            finally
            {
                holder.Stop();
            }

            // After the listener stops, the TCP port reads as free. A non-numeric port and an
            // unknown protocol still return Success but set the fallback value.
            foreach (var data in new[] { port + ";RESULT;TCP;Available;Unknown", "x;RESULT;TCP;Available;Unknown", port + ";RESULT;SCTP;Available;Unknown" })
            {
                var session = Session(data);
                Assert.Equal(ActionResult.Success, PortChecker.VerifyPortAvailability(session));
                // For example, "port;RESULT;TCP;…" expects Available, while the "x;…" and SCTP
                // entries expect Unknown.
                Assert.Equal(data.StartsWith(port + ";RESULT;TCP") ? "Available" : "Unknown", session["RESULT"]);
            }

            var udp = Session(port + ";RESULT;UDP;Available;Unknown");
            // The same number checked as UDP also reads as free.
            Assert.Equal(ActionResult.Success, PortChecker.VerifyPortAvailability(udp));
            Assert.Equal("Available", udp["RESULT"]);
        }

        [Fact]
        public void VerifyPortAccessibility_PortThatTakesConnectionsIsAccessibleAndRefusedOneIsUnknown()
        {
            var holder = new TcpListener(IPAddress.Loopback, 0);
            holder.Start();
            var port = ((IPEndPoint)holder.LocalEndpoint).Port;
            // The port is found free and released before the check, yet the next assertion expects
            // Accessible for it. The fields are port, property, value when accessible and value
            // otherwise.
            holder.Stop();

            var session = Session(port + ";RESULT;Accessible;Unknown");
            Assert.Equal(ActionResult.Success, PortChecker.VerifyPortAccessibility(session));
            Assert.Equal("Accessible", session["RESULT"]);

            // Nothing can connect to port 0: every attempt is refused.
            session = Session("0;RESULT;Accessible;Unknown");
            Assert.Equal(ActionResult.Success, PortChecker.VerifyPortAccessibility(session));
            Assert.Equal("Unknown", session["RESULT"]);
        }

        [Fact]
        public void UnregisterAgent_ConfigWithoutAgentIdDoesNotFailTheUninstall()
        {
            Write("QuaveRen.Server.Agent.exe.config", AgentConfigText);
            // The fields are the server property name, the agent id property name and the folder
            // that holds the agent config. A config with empty appSettings still gives Success.
            Assert.Equal(ActionResult.Success, AgentConfig.UnregisterAgent(Session("SERVER;AGENTID;" + folder)));
        }

        [Fact]
        public void InitializeAgentEndpoints_DerivesServerAndLocalAgentEndpoints()
        {
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
            {
                // SERVER must hold the controller address serialized as a WS-Addressing 1.0
                // endpoint reference in XML.
                new EndpointAddress("net.tcp://localhost:4040/ControllerService/").WriteTo(AddressingVersion.WSAddressing10, writer);
            }

            // The first name is the property read; the other four name the properties written.
            var session = Session("SERVER;STORAGE;AGENT;DIAGNOSTIC;CONTROLLER");
            session["SERVER"] = builder.ToString();

            Assert.Equal(ActionResult.Success, AgentConfig.InitializeAgentEndpoints(session));

            // Storage and controller endpoints keep the server's host and port and drop the
            // trailing slash, so ".../ControllerService/" gives ".../StorageService" and
            // ".../ControllerService". The agent endpoints instead use this machine's DNS host
            // name on port 5050.
            var host = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            Assert.Equal("net.tcp://localhost:4040/StorageService", session["STORAGE"]);
            Assert.Equal("net.tcp://localhost:4040/ControllerService", session["CONTROLLER"]);
            Assert.Equal("net.tcp://" + host + ":5050/RunnerService", session["AGENT"]);
            Assert.Equal("net.tcp://" + host + ":5050/DiagnosticService", session["DIAGNOSTIC"]);

            // A server endpoint that is not an endpoint reference leaves every property unset.
            session = Session("SERVER;STORAGE;AGENT;DIAGNOSTIC;CONTROLLER");
            session["SERVER"] = "localhost:4040";
            Assert.Equal(ActionResult.Success, AgentConfig.InitializeAgentEndpoints(session));
            Assert.Equal(string.Empty, session["STORAGE"] + session["AGENT"]);
        }

        [Fact]
        public void SaveTrialKey_WritesTheTrialDataOnceAndNoValidInstallDate()
        {
            var database = Path.Combine(folder, "Controller.db");
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + database))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The action writes into an existing License table in Controller.db under the DATA
                // folder, so the test creates that table empty first.
                command.CommandText = "CREATE TABLE License (ProductKey varchar(24) PRIMARY KEY, ActivationNumber varchar(24) NOT NULL, LicenseKey varchar(28) NOT NULL)";
                command.ExecuteNonQuery();
            }

            KeepingTrialFolders(() =>
            {
                // An empty DATA value makes the action fail.
                Assert.Equal(ActionResult.Failure, TrialActivation.SaveTrialKey(Session("DATA=")));
                // Here CustomActionData is name=value pairs. An INSTALLDIR value that contains '='
                // and a DATA path ending in a backslash both still succeed.
                Assert.Equal(ActionResult.Success, TrialActivation.SaveTrialKey(Session("INSTALLDIR=C:\\x=y;DATA=" + folder + "\\")));
                // A second save against the same database also succeeds, and the query below still
                // finds exactly one row.
                Assert.Equal(ActionResult.Success, TrialActivation.SaveTrialKey(Session("DATA=" + folder)));

                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + database))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "SELECT ProductKey || '|' || ActivationNumber || '|' || LicenseKey FROM License";
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        Assert.Equal(ProductInfo.DEFAULTTRIALKEY + "|" + ProductInfo.DEFAULTAUTHNUMBER + "|" + ProductInfo.DEFAULTLICENSEKEY, reader.GetString(0));
                        Assert.False(reader.Read());
                    }
                }

                // The action also writes today's date as yyyyMMdd under the product's Uninstall
                // key, and binary default values there and under the HKCR Licenses key.
                using (var uninstall = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{" + ProductInfo.Guid + "}"))
                {
                    Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), uninstall.GetValue("InstallDate"));
                    Assert.IsType<byte[]>(uninstall.GetValue(string.Empty));
                }

                using (var license = Registry.ClassesRoot.OpenSubKey(@"Licenses\" + ProductInfo.Guid))
                {
                    Assert.IsType<byte[]>(license.GetValue(string.Empty));
                }

                // The install date is written with another key than the one it is read with: it
                // does not read back, so no trial is made valid.
                DateTime installDate;
                Assert.Equal(RegistryStatus.Damaged, LicenseHelper.GetProductInstallDate(out installDate));
            });
        }

        /// <summary>
        /// Runs SaveTrialKey's work, then removes the shared-data and temporary folders it made.
        /// </summary>
        internal static void KeepingTrialFolders(Action action)
        {
            var identities = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IsolatedIdentities");
            // Each folder's prior existence is recorded first, so cleanup removes only folders
            // this run created.
            var identitiesExisted = Directory.Exists(identities);
            var gsac = Path.Combine(Path.GetTempPath(), TrialActivation.PATHNAME);
            var gsacExisted = Directory.Exists(gsac);
            try
            {
                action();
            }
            finally
            {
                // Running in finally removes the folders even when an assertion inside the action
                // throws.
                if (!identitiesExisted && Directory.Exists(identities))
                {
                    Directory.Delete(identities, true);
                }

                if (!gsacExisted && Directory.Exists(gsac))
                {
                    Directory.Delete(gsac, true);
                }
            }
        }

        [Fact]
        public void CustomActionData_MalformedFieldsFailTheActionAndLeaveFilesAsTheyWere()
        {
            var web = Write("web.config", WebConfigText);
            // A third field of "yes" is rejected before anything is written, so the file still
            // equals the original text.
            Assert.Equal(ActionResult.Failure, PatchConfigs.PatchWebConfig(Session(web + ";;yes")));
            Assert.Equal(WebConfigText, File.ReadAllText(web));

            // Without the JSON flag the file is only loaded and saved again.
            Assert.Equal(ActionResult.Success, PatchConfigs.PatchWebConfig(Session(web + ";;False")));
            Assert.Null(XDocument.Load(web).Root.Element("quaveRen.server"));

            // Any text in the fourth field, "false" too, selects the .NET 4 attributes.
            Assert.Equal(ActionResult.Success, PatchConfigs.PatchWebConfig(Session(web + ";;True;false")));
            // relaxedUrlToFileSystemMapping is one of the .NET 4 httpRuntime attributes.
            Assert.Equal("True", (string)XDocument.Load(web).Root.Element("system.web").Element("httpRuntime").Attribute("relaxedUrlToFileSystemMapping"));

            // Too few fields fail the port check, unlike a bad port number, which only sets the
            // fallback value.
            Assert.Equal(ActionResult.Failure, PortChecker.VerifyPortAvailability(Session("4040;RESULT")));
            // A key with no property field returns NotExecuted rather than Failure.
            Assert.Equal(ActionResult.NotExecuted, RegistryActions.PushPropertyToRegistry(Session(@"SOFTWARE\QuaveRen")));
            // A config path that does not exist makes the agent patch fail.
            Assert.Equal(ActionResult.Failure, PatchConfigs.PatchAgentConfig(Session(Path.Combine(folder, "missing.config"))));
        }
    }
}
