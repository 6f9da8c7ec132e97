// Stand-in for the Windows Installer host's API (WiX DTF): the install states of a feature or a
// component of the package, as the host hands them to a custom action.
namespace Microsoft.Deployment.WindowsInstaller
{
	public enum InstallState
	{
		Unknown,
		Absent,
		Local,
		Source,
	}

	public class FeatureInfo
	{
		public FeatureInfo(string name, InstallState currentState, InstallState requestState)
		{
			Name = name;
			CurrentState = currentState;
			RequestState = requestState;
		}

		public string Name { get; private set; }

		public InstallState CurrentState { get; private set; }

		public InstallState RequestState { get; private set; }
	}

	public class ComponentInfo
	{
		public ComponentInfo(string name, InstallState currentState, InstallState requestState)
		{
			Name = name;
			CurrentState = currentState;
			RequestState = requestState;
		}

		public string Name { get; private set; }

		public InstallState CurrentState { get; private set; }

		public InstallState RequestState { get; private set; }
	}
}
