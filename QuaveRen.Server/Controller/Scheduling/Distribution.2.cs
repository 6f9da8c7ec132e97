namespace QuaveRen.Server.Controller.Scheduling
{
	using Data;
	using QuaveRen.Server.Scheduling;
	using Serialization;

	/// <summary>
	/// Represents the distribution.
	/// </summary>
	internal class Distribution : IDistribution
	{
		#region Fields (4)

		/// <summary>
		/// The persisted row, or null until an insert happens in Save.
		/// </summary>
		private Data.Distribution _storage;
		/// <summary>
		/// A replacement supplied through Value; once set, it wins over storage for reads and
		/// writes.
		/// </summary>
		private IDistribution _value;
		private bool _useStorage;
		private DistributionMethod[] _methods;

		#endregion Fields

		#region Constructors (1)

		/// <summary>
		/// Initializes a new instance of the <see cref="Distribution"/> class.
		/// </summary>
		/// <param name="storage">The storage.</param>
		public Distribution(Data.Distribution storage)
		{
			_storage = storage;
			// Loads methods from storage only when a row exists; without one the object starts
			// empty.
			UseStorage = _storage != null;
		}

		/// <summary>
		/// Gets or sets the distribution settings.
		/// </summary>
		/// <value>The distribution settings.</value>
		public IDistribution Value
		{
			get
			{
				var value = _value;
				if (value == null)
				{
					// With no replacement, this object itself is the value while it still reflects
					// storage; after Value is set to null it reports null, and Save then deletes
					// the row.
					return UseStorage ? this : null;
				}
				return value;
			}
			set
			{
				// Setting Value, even to null, drops the storage-backed methods.
				UseStorage = false;
				_value = value;
			}
		}

		#endregion Constructors

		#region Properties (2)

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
				// Deserialize runs on every switch to true, so any unsaved changes to the methods
				// are discarded.
				_methods = _useStorage ? Deserialize(_storage.Methods) : null;
			}
		}

		/// <summary>
		/// Gets or sets the distribution methods.
		/// </summary>
		/// <value>The methods.</value>
		public DistributionMethod[] Methods
		{
			get
			{
				if (_value == null)
				{
					return _methods;
				}
				return _value.Methods;
			}
			set
			{
				if (_value != null)
				{
					_value.Methods = value;
				}
				else if (UseStorage)
				{
					// With neither a value nor storage, writes are silently dropped.
					_methods = value;
				}
			}
		}

		#endregion Properties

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
				// When the row no longer exists in this context nothing is saved, deleted or
				// re-inserted.
				if (!dc.TryGetObjectByKey(_storage.EntityKey, out source))
				{
					return;
				}

				// just use storage
				if (UseStorage)
				{
					_storage.Methods = Serialize(_methods);
					dc.ApplyDistributionChanges(_storage);
				}

				// value object differs from storage
				else if (_value != null)
				{
					CopyValue();
					dc.ApplyDistributionChanges(_storage);
				}

				// not-existing entity associated with the policy
				else
				{
					// A null Value on an existing row means the distribution was removed: the link
					// is cleared and the row deleted.
					policy.Distribution = null;
					dc.DeleteObject(source);
				}
			}

			// insert-relate
			else
			{
				// add from the value object
				if (_value != null)
				{
					_storage = new Data.Distribution();
					CopyValue();
					dc.AddToDistributions(_storage);
					policy.Distribution = _storage;
				}
			}
		}

		#endregion Public Methods

		#region Private Methods (3)

		/// <summary>
		/// Copies the value object into storage.
		/// </summary>
		private void CopyValue()
		{
			_storage.Methods = Serialize(_value.Methods);
		}

		/// <summary>
		/// Deserializes the specified methods.
		/// </summary>
		/// <param name="methods">The serialized methods.</param>
		/// <returns>Deserialized methods.</returns>
		private static DistributionMethod[] Deserialize(byte[] methods)
		{
			if (methods == null)
			{
				return null;
			}
			var method = DistributionMethodSerializer.Deserialize(methods);
			// Storage holds a single method, so a round trip returns at most one.
			return new[] { method };
		}

		/// <summary>
		/// Serializes the specified methods.
		/// </summary>
		/// <param name="methods">The methods.</param>
		/// <returns>Serialized methods.</returns>
		private static byte[] Serialize(DistributionMethod[] methods)
		{
			// Only the first method is persisted; extra ones are lost and an empty array is stored
			// as null.
			if (methods == null || methods.Length == 0)
			{
				return null;
			}
			var method = methods[0];
			return DistributionMethodSerializer.Serialize(method);
		}

		#endregion Private Methods
	}
}
