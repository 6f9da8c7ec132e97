/*
 * Lists agent states from Installed through Working to Uninstalled, marked as a data contract so
 * each member serializes by name across the controller service.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[global::System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum AgentStatus
	{
		[global::System.Runtime.Serialization.EnumMember]
		Installed,

		[global::System.Runtime.Serialization.EnumMember]
		Ready,

		[global::System.Runtime.Serialization.EnumMember]
		Working,

		[global::System.Runtime.Serialization.EnumMember]
		ShuttedDown,

		[global::System.Runtime.Serialization.EnumMember]
		Uninstalled,
	}
}
