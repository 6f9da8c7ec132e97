/*
 * Four cache priorities from Low to Permanent, serialized by name; the controller service's
 * RegisterCache takes one of them.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/runner")]
	internal enum CacheItemPriority
	{
		[System.Runtime.Serialization.EnumMember]
		Low,

		[System.Runtime.Serialization.EnumMember]
		Normal,

		[System.Runtime.Serialization.EnumMember]
		High,

		[System.Runtime.Serialization.EnumMember]
		Permanent,
	}
}
