namespace QuaveRen.Server.Controller.Scheduling
{
	using System.Linq;
	using Data;
	using Journal;
	using QuaveRen.Server.Scheduling;
	using Serialization;

	/// <summary>
	/// Represents the job entry template.
	/// </summary>
	internal class JobEntryTemplate : IJobEntryTemplate
	{
		#region Fields (4)

		private Data.JobEntryTemplate _storage;
		private IJobEntryTemplate _value;
		private bool _useStorage;
		private IJob _job;

		#endregion Fields

		#region Constructors (1)

		/// <summary>
		/// Initializes a new instance of the <see cref="JobEntryTemplate"/> class.
		/// </summary>
		/// <param name="storage">The storage.</param>
		public JobEntryTemplate(Data.JobEntryTemplate storage)
		{
			_storage = storage;
			// Same storage/value scheme as Distribution: storage-backed until Value is assigned.
			UseStorage = _storage != null;
		}

		/// <summary>
		/// Gets or sets the job entry template.
		/// </summary>
		/// <value>The job entry template.</value>
		public IJobEntryTemplate Value
		{
			get
			{
				var value = _value;
				if (value == null)
				{
					return UseStorage ? this : null;
				}
				return value;
			}
			set
			{
				UseStorage = false;
				_value = value;
			}
		}

		#endregion

		#region Properties (5)

		/// <summary>
		/// Gets or sets a value indicating whether storage should be used for properties getter and setter instead of a regular search by value object.
		/// </summary>
		/// <value><c>true</c> if storage should be used; otherwise, <c>false</c>.</value>
		private bool UseStorage
		{
			get
			{
				return _useStorage;
			}
			set
			{
				_useStorage = value;
				// Rebuilds the job from stored bytes, discarding unsaved job edits when
				// re-enabled.
				_job = _useStorage ? Deserialize(_storage.Data) : null;
			}
		}

		/// <summary>
		/// Gets or sets the job accession code.
		/// </summary>
		/// <value>The accession code.</value>
		public string AccessionCode
		{
			get
			{
				if (_value == null)
				{
					return UseStorage ? _storage.AccessionCode : null;
				}
				return _value.AccessionCode;
			}
			set
			{
				if (_value != null)
				{
					_value.AccessionCode = value;
				}
				else if (UseStorage)
				{
					_storage.AccessionCode = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the job priority.
		/// </summary>
		/// <value>The priority.</value>
		public JobEntryPriority Priority
		{
			get
			{
				if (_value == null)
				{
					// Without a value or storage, the getters give type defaults: null, default
					// priority, version 0.
					return UseStorage ? _storage.Priority : default(JobEntryPriority);
				}
				return _value.Priority;
			}
			set
			{
				if (_value != null)
				{
					_value.Priority = value;
				}
				else if (UseStorage)
				{
					_storage.Priority = value;
				}
			}
		}

		/// <summary>
		/// Gets the version of job entry.
		/// </summary>
		public int Version
		{
			get
			{
				if (_value == null)
				{
					// Read-only; Version changes only through CopyData when the serialized job
					// changes.
					return UseStorage ? _storage.Version : 0;
				}
				return _value.Version;
			}
		}

		/// <summary>
		/// Gets or sets the job.
		/// </summary>
		/// <value>The job.</value>
		public IJob Job
		{
			get
			{
				return _value == null ? _job : _value.Job;
			}
			set
			{
				if (_value != null)
				{
					_value.Job = value;
				}
				else if (UseStorage)
				{
					_job = value;
				}
			}
		}

		#endregion

		#region Public Methods (1)

		/// <summary>
		/// Saves the specified storage unit of work.
		/// </summary>
		/// <param name="dc">The data context.</param>
		/// <param name="policy">The policy to update.</param>
		public void Save(ScheduleDataContext dc, Data.Policy policy)
		{
			// update-relate
			if (_storage != null)
			{
				// for update operation let it be if the source object exists
				object source;
				if (!dc.TryGetObjectByKey(_storage.EntityKey, out source))
				{
					return;
				}

				// just use storage
				if (UseStorage)
				{
					// CopyData reads the Job property, which gives the _job field when storage is in
					// use and _value is null here.
					CopyData();
					dc.ApplyJobEntryTemplateChanges(_storage);
				}

				// value object differs from storage
				else if (_value != null)
				{
					CopyValue();
					dc.ApplyJobEntryTemplateChanges(_storage);
				}

				// not-existing entity associated with the policy
				else
				{
					policy.JobEntryTemplate = null;
					dc.DeleteObject(source);
				}
			}

			// insert-relate
			else
			{
				// add from the value object
				if (_value != null)
				{
					_storage = new Data.JobEntryTemplate();
					CopyValue();
					dc.AddToJobEntryTemplates(_storage);
					policy.JobEntryTemplate = _storage;
				}
			}
		}

		#endregion Public Methods

		#region Private Methods (4)

		/// <summary>
		/// Copies the value object into storage.
		/// </summary>
		private void CopyValue()
		{
			// An empty accession code is replaced by a new GUID, so every stored template has a
			// code.
			_storage.AccessionCode = string.IsNullOrEmpty(_value.AccessionCode) ? System.Guid.NewGuid().ToString() : _value.AccessionCode;
			_storage.Priority = _value.Priority;
			CopyData();
		}

		/// <summary>
		/// Copies the data from value object into storage.
		/// </summary>
		private void CopyData()
		{
			var data = Serialize(Job);

			// job entry data has been modified, increment version
			if (_storage.Data == null || data == null)
				_storage.Version = 1;
			else if (!data.SequenceEqual(_storage.Data))
				_storage.Version++;

			// update data
			_storage.Data = data;
		}

		/// <summary>
		/// Deserializes the specified job.
		/// </summary>
		/// <param name="job">The serialized job.</param>
		/// <returns>Deserialized job.</returns>
		private static IJob Deserialize(byte[] job)
		{
			if (job == null)
			{
				return null;
			}
			return job.FromBinaryData<IJob>();
		}

		/// <summary>
		/// Serializes the specified job.
		/// </summary>
		/// <param name="job">The job.</param>
		/// <returns>Serialized job.</returns>
		private static byte[] Serialize(IJob job)
		{
			if (job == null)
			{
				return null;
			}
			return job.ToBinaryData();
		}

		#endregion Private Methods
	}
}
