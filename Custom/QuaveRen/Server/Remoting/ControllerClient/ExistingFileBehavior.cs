/*
 * Byte-backed choice for an existing target file; NotSpecified is 0, so an unset field reads as
 * NotSpecified.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum ExistingFileBehavior : byte
	{
		[System.Runtime.Serialization.EnumMember]
		NotSpecified,

		[System.Runtime.Serialization.EnumMember]
		Overwrite,

		[System.Runtime.Serialization.EnumMember]
		Increment,
	}
}
