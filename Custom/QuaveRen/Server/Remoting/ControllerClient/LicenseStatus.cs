/*
 * License states returned by the controller service's GetLicenseStatus, numbered from Invalid at 0
 * to Activated at 3.
 */
namespace QuaveRen.Server.Remoting.ControllerClient
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.datadynamics.com/quaveren.server/controller")]
	internal enum LicenseStatus
	{
		[System.Runtime.Serialization.EnumMember]
		Invalid,

		[System.Runtime.Serialization.EnumMember]
		Expired,

		[System.Runtime.Serialization.EnumMember]
		Trial,

		[System.Runtime.Serialization.EnumMember]
		Activated
	}
}
