/*
 * Byte-backed policy kinds with fixed values, 0 scheduled, 1 cache, 2 system scheduled, so
 * reordering members leaves each number unchanged.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum PolicyType : byte
	{
		[System.Runtime.Serialization.EnumMember]
		ScheduledPolicy = 0,
		
		[System.Runtime.Serialization.EnumMember]
		CachePolicy = 1,

		[System.Runtime.Serialization.EnumMember]
		SystemScheduledPolicy = 2
	}
}
