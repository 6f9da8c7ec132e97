/*
 * Lists serializable license states; an unset or default value reads as Invalid because Invalid is
 * zero.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Licensing {
	[DataContract(Namespace = "http://schemas.vendor.example/reportserver")]
	public enum LicenseStatus {
		[EnumMember]
		Invalid = 0,
		[EnumMember]
		Expired = 1,
		[EnumMember]
		Trial = 2,
		[EnumMember]
		Activated = 3,
		[EnumMember]
		UnsupportedByOSAndOrArchitecture = 4
	}
}
