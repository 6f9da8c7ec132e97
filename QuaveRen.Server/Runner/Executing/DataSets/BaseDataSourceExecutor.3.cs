/*
 * Base for executors that work with stored data sources: it looks them up in storage by document
 * ID or by name and converts their connection settings into the report model's form. Each lookup
 * opens its own storage session with the executor's auth token and throws
 * DocumentNotFoundException when nothing matches. Queries are run through a DataSourceHelper built
 * from the reporting configuration's data providers.
 */
using System;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Tools;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal abstract class BaseDataSourceExecutor : Executor
    {
        protected const string MimeType = "application/json";

        public string CacheSalt { get; set; }

        protected static DataSourceHelper GetDataSourceHelper()
        {
            // The configuration is built with a null configuration provider and rebuilt on each
            // call, so no helper is reused between calls.
            var configuration = new ReportingConfiguration((IConfigurationProvider)null);
            return new DataSourceHelper(configuration.DataProviders, null);
        }

        protected Documents.DataSource GetDataSource(DocumentId id)
        {
            using (var session = Storage.OpenSession(AuthToken))
            {
                // The envelope's value is read inside the using block, before the session is
                // disposed.
                var dsEnvelope = session.Get<Documents.DataSource>(id);
                if (dsEnvelope == null)
                    throw new TeslaDb.Common.DocumentNotFoundException(
                        Resources.SR.DataSourceNotExists);
                return dsEnvelope.Value;
            }
        }

        protected Documents.DataSource GetDataSourceByName(string name)
        {
            using (var session = Storage.OpenSession(AuthToken))
            {
                // Names match without regard to case under the invariant culture, and if several
                // data sources match, only the first one found is returned.
                var dsEnvelope = session.GetCollection<Documents.DataSource>()
                    .Find(ds => ds.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();
                if (dsEnvelope == null)
                    throw new TeslaDb.Common.DocumentNotFoundException(
                        Resources.SR.DataSourceNotExists);
                return dsEnvelope.Value;
            }
        }

        protected static GrapeCity.QuaveRen.PageReportModel.ConnectionProperties ConvertConnectionProperties(
            Documents.ConnectionProperties connectionProperties)
        {
            // Only the provider, connect string, integrated security flag and prompt are copied;
            // no other field of the stored properties is carried over.
            return new GrapeCity.QuaveRen.PageReportModel.ConnectionProperties
            {
                DataProvider = connectionProperties.DataProvider,
                ConnectString = connectionProperties.ConnectString,
                IntegratedSecurity = connectionProperties.IntegratedSecurity,
                Prompt = connectionProperties.Prompt
            };
        }
    }
}
