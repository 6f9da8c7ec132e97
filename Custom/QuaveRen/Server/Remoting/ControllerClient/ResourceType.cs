/*
 * Kinds of resource numbered 0 to 6 in declaration order: models with their versions and drafts,
 * then reports, themes, styles and Resource itself; inserting a member shifts later numbers.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum ResourceType
	{
		[System.Runtime.Serialization.EnumMember]
		Model,
		
		[System.Runtime.Serialization.EnumMember]
		ModelVersion,
		
		[System.Runtime.Serialization.EnumMember]
		ModelDraft,
		
		[System.Runtime.Serialization.EnumMember]
		Report,
		
		[System.Runtime.Serialization.EnumMember]
		Theme,
		
		[System.Runtime.Serialization.EnumMember]
		Style,
		
		[System.Runtime.Serialization.EnumMember]
		Resource
	}
}
