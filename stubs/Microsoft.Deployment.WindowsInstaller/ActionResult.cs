// Stand-in for the Windows Installer host's API (WiX DTF): the result a custom action hands back
// to the installer. Only the values the custom actions return.
namespace Microsoft.Deployment.WindowsInstaller
{
	public enum ActionResult
	{
		Success,
		NotExecuted,
		Failure,
	}
}
