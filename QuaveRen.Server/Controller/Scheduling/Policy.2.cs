namespace QuaveRen.Server.Controller.Scheduling
{
	using System;
	using System.Threading;
	using Data;
	using QuaveRen.Server.Scheduling;

	/// <summary>
	/// Represents the policy.
	/// </summary>
	internal class Policy : IPolicy
	{
		#region Fields

		private readonly ReaderWriterLockSlim _lock;
		private readonly Data.Policy _storage;
		private readonly Schedule _schedule;
		private readonly Distribution _distribution;
		private readonly CachePolicy _cachePolicy;
		private readonly JobEntryTemplate _jobEntry;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Policy"/> class.
		/// </summary>
		/// <param name="calendar">The calendar.</param>
		/// <param name="syncLock">The synchronization lock.</param>
		/// <param name="storage">The storage level policy record.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="calendar"/> or <paramref name="syncLock"/> or <paramref name="storage"/> is <c>null</c>.</exception>
		public Policy(ICalendar calendar, ReaderWriterLockSlim syncLock, Data.Policy storage)
		{
			if (calendar == null)
			{
				throw new ArgumentNullException("calendar");
			}

			if (syncLock == null)
			{
				throw new ArgumentNullException("syncLock");
			}

			if (storage == null)
			{
				throw new ArgumentNullException("storage");
			}

			_lock = syncLock;
			_storage = storage;

			// Related rows are loaded up front so the wrappers below see existing rows and Save
			// can tell update from insert.
			if (!_storage.ScheduleReference.IsLoaded)
			{
				_storage.ScheduleReference.Load();
			}

			if (!_storage.DistributionReference.IsLoaded)
			{
				_storage.DistributionReference.Load();
			}

			if (!_storage.CachePolicyReference.IsLoaded)
			{
				_storage.CachePolicyReference.Load();
			}

			if (!_storage.JobEntryTemplateReference.IsLoaded)
			{
				_storage.JobEntryTemplateReference.Load();
			}

			// Each wrapper gets a null row when none is related, which puts it in insert mode.
			_schedule = new Schedule(calendar, _storage.Schedule);
			_distribution = new Distribution(_storage.Distribution);
			_cachePolicy = new CachePolicy(_storage.CachePolicy);
			_jobEntry = new JobEntryTemplate(_storage.JobEntryTemplate);
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Gets the unique schedule entry identifier.
		/// </summary>
		public Guid Id { get { return _storage.Id; } }

		/// <summary>
		/// Gets or sets the target id (such as report id).
		/// </summary>
		public string TargetId { get { return _storage.TargetId; } set { _storage.TargetId = value; } }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		public string Name { get { return _storage.Name; } set { _storage.Name = value; } }

		/// <summary>
		/// Gets or sets the creation date.
		/// </summary>
		public DateTime CreationDate { get { return _storage.CreationDate; } set { _storage.CreationDate = value; } }

		/// <summary>
		/// Gets or sets the created by.
		/// </summary>
		public string CreatedBy { get { return _storage.CreatedBy; } set { _storage.CreatedBy = value; } }

		/// <summary>
		/// Gets or sets the modified date.
		/// </summary>
		public DateTime ModifiedDate { get { return _storage.ModifiedDate; } set { _storage.ModifiedDate = value; } }

		/// <summary>
		/// Gets or sets the modified by.
		/// </summary>
		public string ModifiedBy { get { return _storage.ModifiedBy; } set { _storage.ModifiedBy = value; } }

		/// <summary>
		/// Gets or sets the schedule.
		/// </summary>
		public ISchedule Schedule { get { return _schedule.Value; } set { _schedule.Value = value; } }

		/// <summary>
		/// Gets or sets the distribution.
		/// </summary>
		public IDistribution Distribution { get { return _distribution.Value; } set { _distribution.Value = value; } }

		/// <summary>
		/// Gets or sets the cache policy.
		/// </summary>
		public ICachePolicy CachePolicy { get { return _cachePolicy.Value; } set { _cachePolicy.Value = value; } }

		/// <summary>
		/// Gets or sets the job entry template.
		/// </summary>
		public IJobEntryTemplate JobEntry { get { return _jobEntry.Value; } set { _jobEntry.Value = value; } }

		/// <summary>
		/// Gets or sets the type of the policy.
		/// </summary>
		public PolicyType PolicyType { get { return (PolicyType)_storage.Type; } set { _storage.Type = (byte)value; } }

		/// <summary>
		/// Gets or sets the shared policy template id.
		/// </summary>
		public string SharedPolicyTemplateId { get { return _storage.SharedPolicyTemplateId; } set { _storage.SharedPolicyTemplateId = value; } }

		#endregion Properties

		#region Public Methods (1)

		/// <summary>
		/// Saves this instance.
		/// </summary>
		public void Save()
		{
			using (var dc = new ScheduleDataContext())
			{
				// Takes the same write lock as the calendar, so a save never interleaves with
				// occurrence handling.
				_lock.EnterWriteLock();
				try
				{
					// check if the storage policy exists
					object source;
					// A policy no longer in storage is not re-created; Save then does nothing.
					if (dc.TryGetObjectByKey(_storage.EntityKey, out source))
					{
						// Scalar fields are applied first; the parts then attach or detach rows on
						// the tracked instance, not on _storage.
						dc.ApplyPolicyChanges(_storage);

						var policy = (Data.Policy)source;
						_jobEntry.Save(dc, policy);
						_cachePolicy.Save(dc, policy);
						_distribution.Save(dc, policy);
						_schedule.Save(dc, policy);

						// A single SaveChanges commits the policy and all its parts together.
						dc.SaveChanges();
					}
				}
				finally
				{
					_lock.ExitWriteLock();
				}
			}
		}

		#endregion Public Methods
	}
}
