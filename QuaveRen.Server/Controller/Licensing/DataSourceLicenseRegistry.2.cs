/*
 * Exposes the License and Agent records held in an IDataSource as a license registry. The
 * constructor subscribes to the data source's insert, update and delete events for both record
 * types and re-raises each one as DataChanged. Read methods run queries that turn records into
 * LicenseData or Subject snapshots. Write methods wrap their data source calls in Chain, and the
 * multi-step ones group their updates and deletes inside a single Chain call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Controller.Licensing
{
    internal class DataSourceLicenseRegistry : ILicenseRegistry
    {
        public DataSourceLicenseRegistry([NotNull] IDataSource dataSource)
        {
            if (dataSource == null) throw new ArgumentNullException("dataSource");

            _dataSource = dataSource;
            // The filter accepts only insert, update and delete, so any other operation the data
            // source reports does not raise DataChanged.
            _dataSource.AddEventHandler<License>(
                (operation, x) => operation == DataSourceOperation.Insert ||
                                  operation == DataSourceOperation.Update ||
                                  operation == DataSourceOperation.Delete,
                delegate { FireDataChanged(); });
            _dataSource.AddEventHandler<Agent>(
                (operation, x) => operation == DataSourceOperation.Insert ||
                                  operation == DataSourceOperation.Update ||
                                  operation == DataSourceOperation.Delete,
                delegate { FireDataChanged(); });
        }

        protected IDataSource DataSource
        {
            get { return _dataSource; }
        }

        public event EventHandler DataChanged;

        public virtual LicenseData[] GetLicenseData([NotNull] IActivationSystem activationSystem)
        {
            // Licenses are loaded into an array inside the query, and each one is then checked
            // against the activation system in memory. A license that fails the check is still
            // returned, with Invalid status.
            return _dataSource.Query<QuaveRen.Server.Controller.Data.License, QuaveRen.Server.Controller.Data.License[]>(license => license.ToArray())
                .Select(lic => LicenseData.GetFor(lic, activationSystem))
                .ToArray();
        }

        public virtual Subject[] GetSubjects()
        {
            return _dataSource.Query<QuaveRen.Server.Controller.Data.Agent, Subject[]>(GetSubjects);
        }

        public void UpdateSubjectRegistration(Guid subjectId, [CanBeNull] string serialKey)
        {
            // A null key removes the agent's license binding without looking up any license.
            if (serialKey == null)
            {
                _dataSource.Update<QuaveRen.Server.Controller.Data.Agent>(x => x.Id == subjectId,
                    x => x.License = null);
                return;
            }

            _dataSource.Chain(source =>
                {
                    source.Update<QuaveRen.Server.Controller.Data.Agent>(
                        agent => agent.Id == subjectId,
                        agent =>
                            {
                                // The lookup runs inside the update callback, once for each
                                // matched agent. If no license has this product key, the agent
                                // keeps whatever license it already had, and no error is raised.
                                var license = source.Query<QuaveRen.Server.Controller.Data.License, QuaveRen.Server.Controller.Data.License[]>(
                                    licenses => licenses.Where(l => l.ProductKey == serialKey).ToArray())
                                    .FirstOrDefault();
                                if (license != null)
                                {
                                    agent.License = license;
                                }
                            });
                });
        }

        public void AddLicense(QuaveRen.Server.Controller.Data.License license)
        {
            _dataSource.Chain(source => source.Insert(license));
        }

        public void RemoveLicense(string serialKey, bool updateSubjects)
        {
            _dataSource.Chain(source =>
                {
                    // Agents are unbound before the delete, so none of them is left pointing at
                    // the removed license. When updateSubjects is false, agents bound to this key
                    // are not touched.
                    if (updateSubjects)
                    {
                        source.Update<QuaveRen.Server.Controller.Data.Agent>(
                            agent => agent.License != null && agent.License.ProductKey == serialKey,
                            agent => agent.License = null);
                    }

                    source.Delete<QuaveRen.Server.Controller.Data.License>(x => x.ProductKey == serialKey);
                });
        }

        public void RemoveLicenses(IEnumerable<string> serialKeys)
        {
            _dataSource.Chain(source =>
            {
                // Each key gets its own delete, and an empty sequence runs none. Unlike
                // RemoveLicense, agents bound to these keys are not unbound.
                foreach (var key in serialKeys)
                    source.Delete<QuaveRen.Server.Controller.Data.License>(lic => lic.ProductKey == key);
            });
        }

        /// <summary>
        /// The projection runs as part of the query. An agent with no license gets a null
        /// SerialKey.
        /// </summary>
        private static Subject[] GetSubjects(IQueryable<QuaveRen.Server.Controller.Data.Agent> agents)
        {
            return agents.Select(agent => new Subject
            {
                SubjectId = agent.Id,
                SerialKey = agent.License != null ? agent.License.ProductKey : null
            }).ToArray();
        }

        private void FireDataChanged()
        {
            // The delegate is copied to a local first, so the null check and the call use the same
            // handler even if a subscriber detaches in between.
            var handler = DataChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private readonly IDataSource _dataSource;
    }

    /// <summary>
    /// Pairs an agent's id with the product key of its bound license, which is null when no license
    /// is bound.
    /// </summary>
    internal class Subject
    {
        public Guid SubjectId;
        public string SerialKey;
    }
}
