/*
 * Runs the installer's agent-configuration and trial-activation custom actions against the
 * controller from ControllerFixture, which the "Controller" collection shares. Each test builds a
 * Session that writes to a StringWriter, sets properties and a CustomActionData naming what the
 * action reads, then runs the action. It then checks the controller through ControllerFixture.Call
 * or the fixture's container. The registered agent is unregistered again, and the trial licence is
 * removed in a finally block, leaving the shared controller as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using Custom;
using GrapeCity.License.WixAction;
using Microsoft.Deployment.WindowsInstaller;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Tests.Controller;
using Xunit;

namespace QuaveRen.Tests.Installer
{
    /// <summary>
    /// The installer's actions that talk to the controller, against the report server of
    /// ControllerFixture.
    /// </summary>
    [Collection("Controller")]
    public class InstallerControllerTests
    {
        /// <summary>
        /// Injected by xUnit from the "Controller" collection; the tests use its Directory path and
        /// its container.
        /// </summary>
        private readonly ControllerFixture _fixture;

        /// <summary>
        /// RunClassConstructor runs the other class's static constructor at most once, so setup
        /// already done there is not repeated.
        /// </summary>
        static InstallerControllerTests()
        {
            // Mono's registry folder for the tests, as InstallerActionsTests sets it.
            RuntimeHelpers.RunClassConstructor(typeof(InstallerActionsTests).TypeHandle);
        }

        public InstallerControllerTests(ControllerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void RegisterAgent_RegistersTheAgentWithItsMexEndpoints_AndUnregisterAgentRemovesIt()
        {
            var session = new Session(new StringWriter());
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
            {
                // Writes the controller address as a WS-Addressing 1.0 endpoint reference in XML,
                // which InitializeAgentEndpoints turns back into CONTROLLER_ENDPOINT, as the next
                // assertions check.
                new EndpointAddress(ControllerFixture.ControllerAddress).WriteTo(AddressingVersion.WSAddressing10, writer);
            }
            session["SERVER_ENDPOINT"] = builder.ToString();

            session["CustomActionData"] = "SERVER_ENDPOINT;STORAGE_ENDPOINT;AGENT_ENDPOINT;DIAGNOSTIC_ENDPOINT;CONTROLLER_ENDPOINT";
            Assert.Equal(ActionResult.Success, AgentConfig.InitializeAgentEndpoints(session));
            Assert.Equal(ControllerFixture.ControllerAddress, session["CONTROLLER_ENDPOINT"]);

            // The actions open a NetTcpBinding channel: on a thread of its own (TestThreads).
            session["CustomActionData"] = "SERVER_ENDPOINT;AGENT_ID";
            TestThreads.Run(() => Assert.Equal(ActionResult.Success, AgentConfig.RegisterAgent(session)));
            // RegisterAgent stores the new agent's id in AGENT_ID as Guid text, and the controller
            // must list it as Installed.
            var id = Guid.Parse((string)session["AGENT_ID"]);
            Assert.Contains(ControllerFixture.Call(x => x.QueryAgentStates()), s => s.Id == id && s.Status == AgentStatus.Installed);

            // The controller has read the version and both endpoint references the installer sent.
            var registration = _fixture.Container.Get<IAgentRegistry>().Query(q => q.Single(a => a.Id == id));
            // The version the controller stored must be an empty string.
            Assert.Equal(string.Empty, registration.AgentVersion);
            // Each mex endpoint is the matching session endpoint with "/mex" appended.
            Assert.Equal(session["AGENT_ENDPOINT"] + "/mex", registration.RunnerMexEndpoint.Uri.AbsoluteUri);
            Assert.Equal(session["DIAGNOSTIC_ENDPOINT"] + "/mex", registration.DiagnosticMexEndpoint.Uri.AbsoluteUri);

            // Unregistering also passes the fixture directory in CustomActionData.
            session["CustomActionData"] = "SERVER_ENDPOINT;AGENT_ID;" + _fixture.Directory;
            TestThreads.Run(() => Assert.Equal(ActionResult.Success, AgentConfig.UnregisterAgent(session)));
            Assert.DoesNotContain(ControllerFixture.Call(x => x.QueryAgentStates()), s => s.Id == id);
        }

        [Fact]
        public void SaveTrialKey_WritesTheTrialRowTheControllerReads_AndTheControllerStillHasNoValidLicence()
        {
            var session = new Session(new StringWriter());
            // Here CustomActionData uses the key=value form.
            session["CustomActionData"] = "DATA=" + _fixture.Directory;
            InstallerActionsTests.KeepingTrialFolders(() => Assert.Equal(ActionResult.Success, TrialActivation.SaveTrialKey(session)));

            // The licence manager keeps what it read for an hour; a deactivation drops it, so the
            // controller reads its License table again.
            var controller = SubjectFactory.GetControllerId();
            ControllerFixture.Call(x => x.Deactivate(controller));
            try
            {
                // Single requires exactly one licence with the default trial key, and the
                // controller must report it as invalid.
                var trial = ControllerFixture.Call(x => x.GetLicenses()).Single(x => x.SerialKey == ProductInfo.DEFAULTTRIALKEY);
                Assert.Equal(LicenseStatus.Invalid, trial.Status);
                Assert.Equal(LicenseStatus.Invalid, ControllerFixture.Call(x => x.GetLicenseStatus(controller)));
            }
            finally
            {
                // Runs even when an assertion fails, so the trial licence does not carry over to
                // other tests.
                ControllerFixture.Call(x => x.RemoveLicense(ProductInfo.DEFAULTTRIALKEY));
            }
        }
    }
}
