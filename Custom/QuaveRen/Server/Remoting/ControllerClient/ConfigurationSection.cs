/*
 * Names the setting groups of the controller service: GetConfiguration returns the string settings
 * of one of these six sections, and SetConfiguration sends settings for one.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum ConfigurationSection
	{
		[System.Runtime.Serialization.EnumMember]
		Smtp,

		[System.Runtime.Serialization.EnumMember]
		Agent,

		[System.Runtime.Serialization.EnumMember]
		SecurityProvider,

		[System.Runtime.Serialization.EnumMember]
		Site,

		[System.Runtime.Serialization.EnumMember]
		Auditing,

		[System.Runtime.Serialization.EnumMember]
		ScheduleSecurity,
	}
}
