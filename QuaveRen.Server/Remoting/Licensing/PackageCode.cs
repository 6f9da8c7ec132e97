/*
 * Product packages as a data contract enum; DataContract sets no namespace here, so the default
 * one applies.
 */
namespace QuaveRen.Server.Remoting.Licensing
{
	[System.Runtime.Serialization.DataContract]
	public enum PackageCode
	{
		[System.Runtime.Serialization.EnumMember]
		TrialEdition,

		[System.Runtime.Serialization.EnumMember]
		ServerCoreEdition,

		[System.Runtime.Serialization.EnumMember]
		DesignerAddon,
	}
}
