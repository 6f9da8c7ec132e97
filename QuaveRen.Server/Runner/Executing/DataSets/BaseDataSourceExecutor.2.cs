/*
 * Shared base for executors that work with data sources. It loads data source documents from
 * storage by id or by case-insensitive name. It also builds a data-source helper around a new page
 * report that carries the deserialized user context. The helper owns that page report and disposes
 * it when it is itself disposed. The conversion method copies storage connection settings into the
 * page report model.
 */
using System;
using System.Linq;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.PageReportModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal abstract class BaseDataSourceExecutor<TTask> : GenericExecutor<TTask> where TTask : ITaskDefinition
    {
        #region Helpers
        /// <summary>
        /// Dispose is implemented explicitly, so the page report is released only through an
        /// IDisposable reference or a using block.
        /// </summary>
        internal class DataSourceWrapper : GrapeCity.QuaveRen.ReportsCore.Tools.DataSourceHelper, IDisposable
        {
            private readonly PageReport _pageReport;
            internal DataSourceWrapper(PageReport pageReport)
                : base(pageReport)
            {
                _pageReport = pageReport;
            }

            void IDisposable.Dispose()
            {
                _pageReport.Dispose();
            }
        }
        #endregion

        protected const string MimeType = "application/json";

        /// <summary>
        /// The user context is registered on the page report before the helper is built around it.
        /// </summary>
        protected static DataSourceWrapper GetDataSourceHelper(string userContext)
        {
            var pageReport = new PageReport();
            ReportExtension.RegisterUserContext(pageReport, userContext.Deserialize());

            return new DataSourceWrapper(pageReport);
        }

        protected Documents.DataSource GetDataSource(DocumentId id)
        {
            using(var session = Storage.Storage.OpenSession(AuthToken))
            {
                // A missing document throws DocumentNotFoundException, which names the data source
                // collection and the id.
                var ds = session.Get<Server.Documents.DataSource>(id);
                if(ds == null)
                {
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<Server.Documents.DataSource>(), id);
                }

                return ds.Value;
            }
        }

        protected Documents.DataSource GetDataSourceByName(string name)
        {
            using(var session = Storage.Storage.OpenSession(AuthToken))
            {
                // Names are compared ignoring case with the invariant culture. If several
                // documents match, only the first one found is returned.
                var ds = session.GetCollection<Server.Documents.DataSource>()
                    .Find(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();
                if(ds == null)
                {
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<Server.Documents.DataSource>(), name);
                }

                return ds.Value;
            }
        }

        #region Conversion methods

        /// <summary>
        /// Copies the provider, connection string, integrated security flag and prompt. The
        /// argument must not be null.
        /// </summary>
        protected static GrapeCity.QuaveRen.PageReportModel.ConnectionProperties ConvertConnectionProperties(Server.Documents.ConnectionProperties connectionProperties)
        {
            return new GrapeCity.QuaveRen.PageReportModel.ConnectionProperties
                       {
                           DataProvider = connectionProperties.DataProvider,
                           ConnectString = connectionProperties.ConnectString,
                           IntegratedSecurity = connectionProperties.IntegratedSecurity,
                           Prompt = connectionProperties.Prompt
                       };
        }

        #endregion

    }
}
