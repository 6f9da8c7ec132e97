/*
 * Serializable time units from seconds to years, numbered zero through six in rising order, with
 * Secondly as default.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling {
	[DataContract(Namespace = "http://schemas.vendor.example/reportserver")]
	public enum Frequency {
		[EnumMember]
		Secondly = 0,
		[EnumMember]
		Minutely,
		[EnumMember]
		Hourly,
		[EnumMember]
		Daily,
		[EnumMember]
		Weekly,
		[EnumMember]
		Monthly,
		[EnumMember]
		Yearly
	}
}
