/*
 * Three serializable options stored in a byte; zero, the default, is NotSpecified.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling {
	[DataContract(Namespace = "http://schemas.vendor.example/reportserver")]
	public enum ExistingFileBehavior : byte {
		[EnumMember]
		NotSpecified = 0,
		[EnumMember]
		Overwrite = 1,
		[EnumMember]
		Increment = 2,
		/// <summary>
		/// Unmarked aliases follow, and Ignore equals NotSpecified.
		/// </summary>
		AddNumberToFileName = Increment,
		OverwriteFile = Overwrite,
		AutoIncrement = Increment,
		Ignore = NotSpecified
	}
}
