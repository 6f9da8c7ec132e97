/*
 * States of a journal entry with fixed values 0 to 4: Queued, Executing, and the outcomes
 * Accomplished, Cancelled and Failed.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum JournalEntryStatus
	{
		[System.Runtime.Serialization.EnumMember]
		Queued = 0,

		[System.Runtime.Serialization.EnumMember]
		Executing = 1,

		[System.Runtime.Serialization.EnumMember]
		Accomplished = 2,

		[System.Runtime.Serialization.EnumMember]
		Cancelled = 3,

		[System.Runtime.Serialization.EnumMember]
		Failed = 4,
	}
}
