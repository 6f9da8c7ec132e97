/*
 * Three serializable options stored in a byte, with NotSpecified as the zero default.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling {
	[DataContract(Namespace = "http://schemas.vendor.example/reportserver")]
	public enum FileExtensionBehavior : byte {
		[EnumMember]
		NotSpecified = 0,
		[EnumMember]
		Add = 1,
		[EnumMember]
		DontAdd = 2,
		/// <summary>
		/// AddOriginal and AddOnlyIfMissing both equal Add.
		/// </summary>
		AddOriginal = Add,
		Ignore = NotSpecified,
		AddOnlyIfMissing = Add,
		UpdateExisting = DontAdd
	}
}
