/*
 * Describes a site provider for installer actions: it lists existing sites and busy ports, and
 * creates, removes and repoints sites and virtual directories.
 */
namespace Custom
{
	using System;
	using System.Collections.Generic;

	public interface ISiteProvider
	{
		System.Collections.Generic.IList<IisSite> Sites { get; }
		/// <summary>
		/// Ports already in use, which a caller can check before passing sitePort to CreateSite.
		/// </summary>
		System.Collections.Generic.IList<int> BusyPorts { get; }
		/// <summary>
		/// Each operation takes a logger for progress text and returns a Windows Installer
		/// ActionResult.
		/// </summary>
		Microsoft.Deployment.WindowsInstaller.ActionResult CreateSite(Action<string> logger, string siteName, string sitePort,string siteRoot,
			string appPoolName, string account, string password,
			bool runtime4);

		Microsoft.Deployment.WindowsInstaller.ActionResult RemoveSite(Action<string> logger, string siteName, string appPoolName);

		Microsoft.Deployment.WindowsInstaller.ActionResult CreateVirtualDirectory(Action<string> logger, string siteName, string vdirName, string siteRoot, string appPoolName,
			string account, string password, bool runtime4);

		Microsoft.Deployment.WindowsInstaller.ActionResult RemoveVirtualDirectory(Action<string> logger, string siteName, string vdirName, string appPoolName);
		Microsoft.Deployment.WindowsInstaller.ActionResult ChangeSitePath(Action<string> logger, string siteName, string path);
		Microsoft.Deployment.WindowsInstaller.ActionResult ChangeVdirPath(Action<string> logger, string siteName, string vdirName, string path);
	}
}
