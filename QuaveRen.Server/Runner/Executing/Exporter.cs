using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Executing
{
    /// <summary>
    /// Represents export operation.
    /// </summary>
    internal abstract class Exporter : GenericExecutor<ExportDocumentTask>
    {
        /// <summary>
        /// Common configuration settings.
        /// </summary>
        public IConfiguration ConfigurationService { get; set; }
        public IAuditingService AuditingService { get; set; }

        protected override IExpiration DefaultExpiration
        {
            // This is computed on each read, so output expires 15 minutes (UTC) after the
            // expiration is requested.
            get { return new Expiration(DateTime.UtcNow.AddMinutes(15), null); }
        }

        protected override ExecutorResult ExecuteImpl()
        {
            // Both services are read from Site before DoExport, so derived exporters can use them
            // during export.
            AuditingService = Site.Get<IAuditingService>();
            ConfigurationService = Site.Get<IConfiguration>();

            using (var provider = StreamProviderFactory.Create())
            {
                var resources = DoExport(provider, Task.Extension, Task.DocumentId, Task.InteractiveActions, Task.ExtensionSettings, AccessionCode);
                // All produced resources are distributed, but only the first one's URI is
                // returned. DoExport must yield at least one, otherwise First throws.
                Distribute(resources.ToArray());
                return UriResult(resources.First().Uri);
            }
        }
        /// <summary>
        /// Do export operation.
        /// </summary>
        /// <param name="provider">Provider for creating of output streams.</param>
        /// <param name="extension">Export type.</param>
        /// <param name="documentId">Paginated report identifier.</param>
        /// <param name="interactiveActionsHistory">Interactive actions.</param>
        /// <param name="requestId">Request id</param>
        /// <param name="extensionSettings">Extension settings</param>
        /// <returns>List of produced resources.</returns>
        protected abstract IEnumerable<ResourceInfo> DoExport(Caching.ICacheStreamProvider provider, string extension, string documentId, string[] interactiveActionsHistory, IDictionary<string, string> extensionSettings, string requestId);
    }
}
