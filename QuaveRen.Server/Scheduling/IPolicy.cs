using System;

namespace QuaveRen.Server.Scheduling {
	/// <summary>
	/// Represents a policy that must be applied during report rendering.
	/// </summary>
	public interface IPolicy {
		/// <summary>
		/// Identifies this instance in a policy collection.
		/// </summary>
		Guid Id { get; }

		/// <summary>
		/// Gets or sets an id of a target report. A policy may be applied to a single report and all its subreports. This option must be unique for a per-report policy. <see cref="string.Empty"/> indicates default policy. It will be applied to all reports that do not have unique per-report policy.
		/// </summary>
		string TargetId { get; set; }

		/// <summary>
		/// Gets or sets the report folder containing a target report.
		/// </summary>
		string ParentId { get; set; }

		/// <summary>
		/// Name has no uniqueness rule here; TargetId is the per-report key, and string.Empty marks
		/// the default policy.
		/// </summary>
		string Name { get; set; }

		/// <summary>
		/// Gets the date and time when current policy was created.
		/// </summary>
		DateTime CreationDate { get; set; }

		/// <summary>
		/// Gets the name of the user who created current policy.
		/// </summary>
		string CreatedBy { get; set; }

		/// <summary>
		/// Gets the date and time when current policy was modified for the last time.
		/// </summary>
		DateTime ModifiedDate { get; set; }

		/// <summary>
		/// Gets the name of the user who modified current policy for the last time.
		/// </summary>
		string ModifiedBy { get; set; }

		/// <summary>
		/// Gets or sets the schedule defining when a policy should be applied.
		/// </summary>
		ISchedule Schedule { get; set; }

		/// <summary>
		/// Gets or set a distribution policy to be applied.
		/// </summary>
		IDistribution Distribution { get; set; }

		/// <summary>
		/// Gets or sets a cache policy to be applied.
		/// </summary>
		ICachePolicy CachePolicy { get; set; }

		/// <summary>
		/// Gets or sets a job entry template based on which a job entry will be created.
		/// </summary>
		IJobEntryTemplate JobEntry { get; set; }

		/// <summary>
		/// Specifies the policy-type.
		/// </summary>
		PolicyType PolicyType { get; set; }

		/// <summary>
		/// Link to shared policies parent scheduled policy.
		/// </summary>
		string SharedPolicyTemplateId { get; set; }

		/// <summary>
		/// Saves changes in the current policy to a persistent storage.
		/// </summary>
		void Save();
	}
}
