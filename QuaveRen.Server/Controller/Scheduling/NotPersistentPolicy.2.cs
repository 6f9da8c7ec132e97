namespace QuaveRen.Server.Controller.Scheduling
{
	using System;
	using QuaveRen.Server.Scheduling;

	/// <summary>
	/// Represents the policy which cannot be saved.
	/// </summary>
	internal class NotPersistentPolicy : IPolicy
	{
		#region Properties (13)

		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		public Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the target id (such as report id).
		/// </summary>
		public string TargetId { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the creation date.
		/// </summary>
		public DateTime CreationDate { get; set; }

		/// <summary>
		/// Gets or sets the created by.
		/// </summary>
		public string CreatedBy { get; set; }

		/// <summary>
		/// Gets or sets the modified date.
		/// </summary>
		public DateTime ModifiedDate { get; set; }

		/// <summary>
		/// Gets or sets the modified by.
		/// </summary>
		public string ModifiedBy { get; set; }

		/// <summary>
		/// Gets or sets the schedule.
		/// </summary>
		public ISchedule Schedule { get; set; }

		/// <summary>
		/// Gets or sets the distribution.
		/// </summary>
		public IDistribution Distribution { get; set; }

		/// <summary>
		/// Gets or sets the cache policy.
		/// </summary>
		public ICachePolicy CachePolicy { get; set; }

		/// <summary>
		/// Gets or sets the job entry template.
		/// </summary>
		public IJobEntryTemplate JobEntry { get; set; }

		/// <summary>
		/// Gets or sets the type of the policy.
		/// </summary>
		public PolicyType PolicyType { get; set; }

		/// <summary>
		/// Gets or sets the shared policy template id.
		/// </summary>
		public string SharedPolicyTemplateId { get; set; }

		#endregion Properties

		#region Public Methods (1)

		/// <summary>
		/// Saves this instance.
		/// </summary>
		/// <exception cref="System.NotSupportedException">This policy cannot be saved.</exception>
		public void Save()
		{
			// Always throws; this policy exists only to carry values in memory.
			throw new NotSupportedException();
		}

		#endregion Public Methods
	}
}
