using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using Custom;
using Microsoft.Deployment.WindowsInstaller;

namespace InstallerHost
{
	/// <summary>
	/// Plays the Windows Installer's part for the custom actions: fills a Session as the installer
	/// would and calls the actions, in the order an install runs them.
	/// Usage: InstallerHost web.config agent.exe.config dataFolder port [controllerAddress]
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("Usage: InstallerHost web.config agent.exe.config dataFolder port [net.tcp://localhost:port/ControllerService]");
				return 2;
			}

			var controller = args.Length > 4 ? args[4] : "net.tcp://localhost:" + args[3] + "/ControllerService";
			if (!new Uri(controller).IsLoopback)
			{
				Console.Error.WriteLine("The controller address must name this machine (localhost or 127.0.0.1).");
				return 2;
			}

			var session = new Session(Console.Out);
			var failures = 0;

			failures += Run(session, PatchConfigs.PatchWebConfig, args[0] + ";;True;4.0");
			failures += Run(session, PatchConfigs.PatchAgentConfig, args[1]);

			session["INSTALLFOLDER"] = AppDomain.CurrentDomain.BaseDirectory;
			failures += Run(session, RegistryActions.PushPropertyToRegistry, @"SOFTWARE\QuaveRen\Installer;INSTALLFOLDER");
			session["INSTALLFOLDER"] = null;
			failures += Run(session, RegistryActions.PopPropertyFromRegistry, @"SOFTWARE\QuaveRen\Installer;INSTALLFOLDER");

			failures += Run(session, PortChecker.VerifyPortAvailability, args[3] + ";PORT_AVAILABLE;TCP;Available;Unknown");

			// The server endpoint as VerifyServer leaves it in the session: a WS-Addressing endpoint reference.
			var builder = new StringBuilder();
			using (var writer = XmlWriter.Create(builder))
			{
				new EndpointAddress(controller).WriteTo(AddressingVersion.WSAddressing10, writer);
			}
			session["SERVER_ENDPOINT"] = builder.ToString();
			failures += Run(session, AgentConfig.InitializeAgentEndpoints, "SERVER_ENDPOINT;STORAGE_ENDPOINT;AGENT_ENDPOINT;DIAGNOSTIC_ENDPOINT;CONTROLLER_ENDPOINT");

			failures += Run(session, TrialActivation.SaveTrialKey, "DATA=" + args[2]);

			// Registration needs the running controller, named by the fifth argument.
			if (args.Length > 4)
			{
				failures += Run(session, AgentConfig.RegisterAgent, "SERVER_ENDPOINT;AGENT_ID");
				failures += Run(session, AgentConfig.UnregisterAgent, "SERVER_ENDPOINT;AGENT_ID;" + Path.GetDirectoryName(Path.GetFullPath(args[1])));
			}

			foreach (var property in new[] { "INSTALLFOLDER", "PORT_AVAILABLE", "STORAGE_ENDPOINT", "CONTROLLER_ENDPOINT", "AGENT_ENDPOINT", "DIAGNOSTIC_ENDPOINT", "AGENT_ID" })
			{
				Console.WriteLine("{0} = {1}", property, session[property]);
			}

			return failures == 0 ? 0 : 1;
		}

		private static int Run(Session session, Func<Session, ActionResult> action, string customActionData)
		{
			session["CustomActionData"] = customActionData;
			var result = action(session);
			Console.WriteLine("{0}: {1}", action.Method.Name, result);
			return result == ActionResult.Success ? 0 : 1;
		}
	}
}
