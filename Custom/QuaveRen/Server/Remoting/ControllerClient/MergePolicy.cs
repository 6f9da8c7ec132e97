/*
 * Two merge choices, Append or Reuse, serialized by name in the controller contract.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum MergePolicy
	{
		[System.Runtime.Serialization.EnumMember]
		Append,

		[System.Runtime.Serialization.EnumMember]
		Reuse,
	}
}
