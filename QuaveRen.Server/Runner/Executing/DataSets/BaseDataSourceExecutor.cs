/*
 * Base for executors that work with stored data sources. It loads DataSource documents from
 * storage by id or by name, converts their connection properties to the report model's type, and
 * builds a DataSourceWrapper: a DataSourceHelper over a throwaway PageReport that carries the
 * task's user context. Callers dispose the wrapper, which disposes that report.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Security;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using Newtonsoft.Json;
using TeslaDb.Common;
using TeslaDb.Linq;
using DataSource = QuaveRen.Server.Documents.DataSource;
using ConnectionProperties = GrapeCity.QuaveRen.PageReportModel.ConnectionProperties;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal abstract class BaseDataSourceExecutor<TTask> : GenericExecutor<TTask>
        where TTask : ITaskDefinition
    {
        protected const string MimeType = "application/json";
        /// <summary>
        /// The empty PageReport exists only to carry the deserialized user context into the helper;
        /// dispose the result with using.
        /// </summary>
        protected static DataSourceWrapper GetDataSourceHelper(string userContext)
        {
            var report = new PageReport();
            DDR.ReportExtension.RegisterUserContext(report, UserContextExtensions.Deserialize(userContext));
            return new DataSourceWrapper(report);
        }

        protected DataSource GetDataSource(DocumentId id)
        {
            // Each lookup opens and closes its own storage session with the executor's auth token.
            using (var session = Storage.OpenSession(AuthToken))
            {
                var value = session.Get<DataSource>(id);
                // A missing document raises DocumentNotFoundException naming the data source
                // collection.
                if (value == null)
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<DataSource>(), id);

                return value.Value;
            }
        }

        protected DataSource GetDataSourceByName(string name)
        {
            using (var session = Storage.OpenSession(AuthToken))
            {
                // Names are matched ignoring case under invariant rules, and the first match wins
                // if several share a name.
                var doc = session.GetCollection<DataSource>().Find(ds => string.Equals(ds.Name, name, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                if (doc == null)
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<DataSource>(), (DocumentId)name);

                return doc.Value;
            }
        }

        /// <summary>
        /// Copies provider, connect string, integrated security and prompt; other fields keep their
        /// defaults.
        /// </summary>
        protected static ConnectionProperties ConvertConnectionProperties(Server.Documents.ConnectionProperties connectionProperties)
        {
            return new ConnectionProperties
            {
                DataProvider = connectionProperties.DataProvider,
                ConnectString = connectionProperties.ConnectString,
                IntegratedSecurity = connectionProperties.IntegratedSecurity,
                Prompt = connectionProperties.Prompt,
            };
        }

        internal class DataSourceWrapper : DataSourceHelper, IDisposable
        {
            private readonly PageReport _pageReport;
            internal DataSourceWrapper(PageReport pageReport) : base(pageReport)
            {
                _pageReport = pageReport;
            }

            /// <summary>
            /// Explicit, so the report is released only through IDisposable, as a using block does.
            /// </summary>
            void IDisposable.Dispose()
            {
                _pageReport.Dispose();
            }
        }
    }
}
