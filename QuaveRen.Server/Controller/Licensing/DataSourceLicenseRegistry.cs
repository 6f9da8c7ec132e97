/*
 * Stores licenses and agent-to-license links in an IDataSource and serves them through
 * ILicenseRegistry. The constructor subscribes to inserts, updates and deletes of License and
 * Agent records, so any such change raises DataChanged. Reads turn licenses into LicenseData
 * through the given activation system and turn agents into Subject records. Writes go to the data
 * source, all but the license-detach branch inside Chain.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Licensing.Activation;

namespace QuaveRen.Server.Controller.Licensing
{
	// Licence registry based on IDataSource
	internal class DataSourceLicenseRegistry : ILicenseRegistry
	{
		private readonly IDataSource _dataSource;

		public DataSourceLicenseRegistry(IDataSource dataSource)
		{
			if (dataSource == null)
				throw new ArgumentNullException("dataSource");

			_dataSource = dataSource;

			// The same handler is registered for License and for Agent, so DataChanged fires
			// whichever kind of record changes; other operation kinds are filtered out by the
			// predicate.
			_dataSource.AddEventHandler<License>((operation, x) =>
				operation == DataSourceOperation.Delete ||
				operation == DataSourceOperation.Insert ||
				operation == DataSourceOperation.Update,
				(operation, x) =>
				{
					FireDataChanged();
				});

			_dataSource.AddEventHandler<Agent>((operation, x) =>
				operation == DataSourceOperation.Delete ||
				operation == DataSourceOperation.Insert ||
				operation == DataSourceOperation.Update,
				(operation, x) =>
				{
					FireDataChanged();
				});
		}

		protected IDataSource DataSource { get { return _dataSource; } }

		#region ILicenseRegistry Members

		public event EventHandler DataChanged;

		// Get licences data
		public virtual LicenseData[] GetLicenseData(IActivationSystem activationSystem)
		{
			return _dataSource.Query<License, License[]>(license => license.ToArray()).Select(lic => LicenseData.GetFor(lic, activationSystem)).ToArray();
		}

		// Get agents data
		public virtual Subject[] GetSubjects()
		{
			// SerialKey stays null for an agent with no license attached.
			return _dataSource.Query<Agent, Subject[]>(agents => agents.Select(agent => new Subject
			{
				SubjectId = agent.Id,
				SerialKey = agent.License != null ? agent.License.ProductKey : null
			}).ToArray());
		}

		// updates agent registration
		public void UpdateSubjectRegistration(Guid subjectId, string serialKey)
		{
			// A null serialKey detaches the agent's license; otherwise the license with that
			// product key is attached, and if none exists the agent keeps its current license.
			if (serialKey == null)
				_dataSource.Update<Agent>(x => x.Id == subjectId, x =>
					{
						var l = x.License;
						if (l != null)
							x.License = null;
					});
			else
				this.
					_dataSource.Chain(source =>
						source.Update<Agent>(agent => agent.Id == subjectId, agent =>
							{
								// If several licenses share the product key, the first one
								// returned is used.
								var license = source.Query<License, License[]>(licenses => licenses.Where(l => l.ProductKey == serialKey).ToArray()).FirstOrDefault();
								if (license != null)
									agent.License = license;
							}));
		}

		public void AddLicense(License license)
		{
			_dataSource.Chain(source => source.Insert(license));
		}

		public void RemoveLicense(string serialKey, bool updateSubjects)
		{
			_dataSource.Chain(source =>
			{
				// Agents that reference the key are cleared before the license is deleted; with
				// updateSubjects false they keep their reference to the removed license.
				if (updateSubjects)
				{
					source.Update<Agent>(agent => agent.License != null && agent.License.ProductKey == serialKey, agent => agent.License = null);
				}

				source.Delete<License>(x => x.ProductKey == serialKey);
			});
		}

		public void RemoveLicenses(System.Collections.Generic.IEnumerable<string> serialKeys)
		{
			_dataSource.Chain(source =>
			{
				foreach (string key in serialKeys)
				{
					source.Delete<License>(lic => lic.ProductKey == key);
				}
			});
		}

		private void FireDataChanged()
		{
			// The handler is copied first so a subscriber removed between the null check and the
			// call cannot cause a null reference.
			EventHandler handler = DataChanged;
			if (handler != null)
				handler(this, new EventArgs());
		}
		#endregion
	}
}
