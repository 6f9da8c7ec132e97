/*
 * Runs environment diagnostics for three targets: the client process, a website folder and the
 * Windows services. Each method passes the actual checks to EnvironmentFixture and reports through
 * DiagAssert.
 */
using System.IO;
using QuaveRen.Server.Remoting.Diagnostics;

namespace QuaveRen.Server.Management.Hospital
{
	sealed class EnvironmentLab
	{
		[DiagnosticTest(Category = Categories.Client)]
		public void DiagnoseEnvironment()
		{
			EnvironmentFixture.RuntimeInformation();
			EnvironmentFixture.DiagnoseEnvironment();
		}

		[DiagnosticTest(Category = Categories.Website | Categories.RequireParameters, AreParametersRequired = true)]
		public void DiagnoseSiteEnvironment(string websitePath, string logDirectory)
		{
			DiagAssert.Information(DiagMessage.Create("Diag_WebsiteLocation", websitePath), null);

			EnvironmentFixture.CurrentUser("AppPoolUserDescription", "AppPoolUserInformation");

			// A null log directory leaves only the site folder to scan for logs; otherwise both
			// folders are passed.
			var paths = logDirectory != null ? new[] { websitePath, logDirectory } : new[] { websitePath };
			EnvironmentFixture.GatherLogInformation("SiteLogDescription", paths);

			// The site's web.config is expected directly under websitePath.
			EnvironmentFixture.TestConfig(new FileInfo(Path.Combine(websitePath, "web.config")));
		}

		[DiagnosticTest(Category = Categories.Service)]
		public void DiagnoseWindowsServicesEnvironment()
		{
			// Off a server the services cannot be inspected, so a warning is reported instead of
			// running the checks.
			if (EnvironmentFixture.IsServer)
			{
				EnvironmentFixture.DiagnoseWindowsServicesEnvironment();
			}
			else
			{
				DiagAssert.Warning(DiagMessage.Create("WindowsServicesNotAccessible"), DiagMessage.Create("WindowsServicesNotAccessibleInfo", "website"));
			}
		}
	}
}
