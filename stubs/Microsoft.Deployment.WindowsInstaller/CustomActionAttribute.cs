// Stand-in for the Windows Installer host's API (WiX DTF): marks a static method as a custom
// action the installer may call.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CustomActionAttribute : Attribute
	{
	}
}
