/*
 * Journal entry priorities with explicit values 0 to 3, so Low sorts below Immediate when compared
 * as numbers.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum JournalEntryPriority
	{
		[System.Runtime.Serialization.EnumMember]
		Low = 0,
		
		[System.Runtime.Serialization.EnumMember]
		Normal = 1,
		
		[System.Runtime.Serialization.EnumMember]
		High = 2,
		
		[System.Runtime.Serialization.EnumMember]
		Immediate = 3
	}
}
