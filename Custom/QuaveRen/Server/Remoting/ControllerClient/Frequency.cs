/*
 * Recurrence units from Secondly to Yearly, numbered 0 to 6 by growing length; serialized by name,
 * so renaming a member changes the wire value.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum Frequency
	{
		[System.Runtime.Serialization.EnumMember]
		Secondly,

		[System.Runtime.Serialization.EnumMember]
		Minutely,

		[System.Runtime.Serialization.EnumMember]
		Hourly,

		[System.Runtime.Serialization.EnumMember]
		Daily,

		[System.Runtime.Serialization.EnumMember]
		Weekly,

		[System.Runtime.Serialization.EnumMember]
		Monthly,

		[System.Runtime.Serialization.EnumMember]
		Yearly,
	}
}
