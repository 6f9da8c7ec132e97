/*
 * Licensing package codes serialized by name under a different contract namespace from the
 * controller enums, so both sides must agree on it.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Remoting.Licensing")]
	internal enum PackageCode
	{
		[System.Runtime.Serialization.EnumMember]
		TrialEdition,

		[System.Runtime.Serialization.EnumMember]
		ServerCoreEdition,

		[System.Runtime.Serialization.EnumMember]
		DesignerAddon,
	}
}
