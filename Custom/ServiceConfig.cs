/*
 * Custom actions that install, uninstall and rename a Windows service by running external tools
 * (an InstallUtil path, sc.exe or a supplied command line) with values taken from
 * CustomActionData. Each entry point first stores session.Log in the shared static _logger, which
 * ExecuteCommand needs, and then builds a quoted argument line and passes it to ExecuteCommand.
 * ExecuteCommand runs the tool without a window and logs its output. On a non-zero exit code it
 * lets the user abort, retry or ignore, and turns that choice into the exit code that the entry
 * point maps to an ActionResult.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

#pragma warning disable UseStringInterpolation
#pragma warning disable ConvertToUsingDeclaration
namespace Custom
{
	public static class ServiceConfig
	{
		private const string ScUtilCommandName = "sc.exe";
		/// <summary>
		/// Each entry point sets this before any call to ExecuteCommand; it stays null until then.
		/// </summary>
		private static Action<string> _logger;

		/// <summary>
		/// Registers a Windows service.
		/// If there is no domain controller registers the service using a local Windows user.
		/// If it is a domain controller - registers the service using a Windows user from the domain.
		/// </summary>
		[CustomAction]
		public static ActionResult InstallService(Session session)
		{
			_logger = session.Log;

			string serviceFile = session.CustomActionData["Service"];
			try
			{
				// ServiceAccount is a format string whose {0} becomes the domain name on a domain
				// controller, or "." (the local machine) otherwise; for example "{0}\svc" becomes
				// ".\svc" on a machine that is not a domain controller.
				string userName = string.Format(session.CustomActionData["ServiceAccount"],
					DomainHelper.IsDomainController() ? DomainHelper.GetDomainName() : ".");

				// Each double quote becomes backslash-quote so the password stays inside its
				// quoted /password argument.
				string password = session.CustomActionData["ServicePassword"].Replace("\"", "\\\"");
				string argLine = $@"/username=""{userName}"" /password=""{password}"" /LogFile= ""{serviceFile}""";
				
				int exitCode = ExecuteCommand(session.CustomActionData["InstallUtilPath"], argLine, "install");

				return exitCode == 0 ? ActionResult.Success : ActionResult.Failure;
			}
			catch (Exception ex)
			{
				_logger(string.Format(global::Custom.Resources.ServiceConfig_InstallService_InstallError_Logger, ex));

				var result = TopmostMessageBox.Show(global::Custom.Resources.ServiceConfig_InstallService_InstallServiceError,
					global::Custom.Resources.ServiceConfig_InstallService_Caption,
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Error);

				// Yes (continue anyway) maps to Success and No to Failure.
				return result == DialogResult.Yes ? ActionResult.Success : ActionResult.Failure;
			}
		}

		/// <summary>
		/// Uninstalls a Windows service.
		/// </summary>
		[CustomAction]
		public static ActionResult UninstallService(Session session)
		{
			_logger = session.Log;

			string serviceFile = session.CustomActionData["Service"];
			int exitCode;
			// No try/catch here: an exception from ExecuteCommand, including one for an unexpected
			// dialog result, leaves this method.
			if (File.Exists(serviceFile))
			{
				string argLine = $@"/u /LogFile= ""{serviceFile}""";
				exitCode = ExecuteCommand(session.CustomActionData["InstallUtilPath"], argLine, "uninstall");
			}
            // Installutil.exe can uninstall only those services, which have dlls in the installation directory.
            // If dll is not found (service was updated for example), we will try delete registry key to uninstall service.
            else
            {
	            string argLine = $@"Delete ""{session.CustomActionData["ServiceName"]}""";
				exitCode = ExecuteCommand(session.CustomActionData["ServiceCommandline"], argLine, "uninstall");
            }

			if (exitCode != 0)
			{
				return ActionResult.Failure;
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// Updates Service Name when it is modified.
		/// </summary>
		[CustomAction]
		public static ActionResult UpdateServiceName(Session session)
		{
			_logger = session.Log;
			string serviceInternalName = session.CustomActionData["ServiceName"];

			if (string.IsNullOrEmpty(serviceInternalName))
			{
				_logger("ServiceName is not provided");
				return ActionResult.Failure;
			}

			string serviceDisplayName = session.CustomActionData["ServiceDisplayName"];

			if (string.IsNullOrEmpty(serviceDisplayName))
			{
				_logger("ServiceDisplayName is not provided");
				return ActionResult.Failure;
			}

			try
			{
				// sc.exe expects a space after "DisplayName=", so the argument reads DisplayName=
				// "name".
				int exitCode = ExecuteCommand(ScUtilCommandName,
					$@"config ""{serviceInternalName}"" DisplayName= ""{serviceDisplayName}""",
					"config DisplayName");

				return exitCode == 0 ? ActionResult.Success : ActionResult.Failure;
			}
			catch (Exception ex)
			{
				_logger(string.Format(global::Custom.Resources.ServiceConfig_Sc_ConfigDisplayName_Logger, ex));
				return ActionResult.NotExecuted;
			}
		}

		private static int ExecuteCommand(string commandName, string argline, string currentAction)
		{
			var processStartInfo =
				new ProcessStartInfo(commandName, argline)
				{
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true,
					StandardOutputEncoding = Encoding.UTF8
				};
			var process = new Process { StartInfo = processStartInfo };

			// Starts non-zero so the loop runs at least once; each pass reuses the same Process
			// object for a retry.
			int exitCode = 1;
			while (exitCode != 0)
			{
				process.Start();
				// The output is read to the end before ExitCode is read, so the pipe is drained
				// and the tool cannot stall on a full output buffer.
				var stdOutput = process.StandardOutput.ReadToEnd();

				_logger(string.Format(global::Custom.Resources.ServiceConfig_ExecuteCommand_LoggerMessage, currentAction, commandName, stdOutput));

				exitCode = process.ExitCode;
				if (exitCode == 0)
				{
					return exitCode;
				}

				_logger(string.Format(global::Custom.Resources.ServiceConfig_ExecuteCommand_ExternalFailed_Logger, commandName, process.ExitCode, stdOutput)); 
				string message = string.Format(global::Custom.Resources.ServiceConfig_ExecuteCommand_ExternalFailed_UserMessage, currentAction);
				DialogResult result = TopmostMessageBox.Show(
					message,
					global::Custom.Resources.ServiceConfig_InstallService_Caption,
					MessageBoxButtons.AbortRetryIgnore,
					MessageBoxIcon.Error);

				// Abort returns the real non-zero code, Ignore reports 0 so the caller records
				// success, and Retry loops to start the tool again; any other result throws.
				switch (result)
				{
					case DialogResult.Abort:
						return exitCode; // abort, return non-zero exit code
					case DialogResult.Ignore:
						return 0; 
					case DialogResult.Retry:
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			return exitCode;
		}
	}
}
