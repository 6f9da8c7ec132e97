/*
 * Lists serializable package codes, with zero as the default Obsolete.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Licensing {
	[DataContract(Namespace = "http://schemas.vendor.example/reportserver")]
	public enum PackageCode {
		[EnumMember]
		Obsolete = 0,
		[EnumMember]
		TrialEdition = 1,
		[EnumMember]
		ServerCoreEdition = 2,
		[EnumMember]
		DesignerAddon = 3,
		[EnumMember]
		Pro = 4,
		/// <summary>
		/// Aliases below reuse earlier values without EnumMember, so 2 answers to Core,
		/// ReportingServerCore and ServerCoreEdition.
		/// </summary>
		Undefined = Obsolete,
		Trial = TrialEdition,
		FreeTrial = TrialEdition,
		Core = ServerCoreEdition,
		ReportingServerCore = ServerCoreEdition,
		Designer = DesignerAddon,
		WebReportDesignerAddon = DesignerAddon
	}
}
