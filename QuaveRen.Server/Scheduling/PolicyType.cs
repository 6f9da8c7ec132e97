/*
 * Byte-backed serializable policy kinds numbered 0 to 8, plus unmarked aliases reusing those
 * values.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling {
	[DataContract(Namespace = "http://schemas.vendor.example/reportserver")]
	public enum PolicyType : byte {
		[EnumMember]
		ScheduledPolicy = 0,
		[EnumMember]
		CachePolicy,
		[EnumMember]
		SystemScheduledPolicy,
		[EnumMember]
		HiddenScheduledPolicy,
		[EnumMember]
		[System.Obsolete]
		SendEmailPolicy,
		Cache = CachePolicy,
		OneTimeSchedule = ScheduledPolicy,
		RecurringSchedule = ScheduledPolicy,
		/// <summary>
		/// Without the explicit 5, this would follow RecurringSchedule and become 1, clashing with
		/// CachePolicy.
		/// </summary>
		[EnumMember]
		ExportReport = 5,
		[EnumMember]
		Subscription = 6,
		[EnumMember]
		Bursting = 7,
		[EnumMember]
		Custom = 8,
		/// <summary>
		/// Report through Snapshot alias values 0 to 3 only.
		/// </summary>
		Report = ScheduledPolicy,
		ReportPolicy = ScheduledPolicy,
		Csv = ScheduledPolicy,
		Schedule = ScheduledPolicy,
		Regular = CachePolicy,
		Caching = CachePolicy,
		Default = SystemScheduledPolicy,
		Snapshot = HiddenScheduledPolicy
	}
}
