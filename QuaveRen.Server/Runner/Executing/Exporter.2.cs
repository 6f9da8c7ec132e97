/*
 * Shared flow for export tasks. It resolves the auditing and configuration services from Site and
 * opens a cache stream provider for the duration of the export. It then lets the subclass produce
 * resources, distributes all of them, and returns the first one's URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;

namespace QuaveRen.Server.Runner.Executing
{
    abstract class Exporter : GenericExecutor<ExportDocumentTask>
    {
        public IConfiguration ConfigurationService { get; set; }
        public IAuditingService AuditingService { get; set; }
        protected override IExpiration DefaultExpiration
        {
            get
            {
                return new Expiration(DateTime.UtcNow.AddMinutes(15), null);
            }
        }

        protected override ExecutorResult ExecuteImpl()
        {
            AuditingService = Site.Get<IAuditingService>();
            ConfigurationService = Site.Get<IConfiguration>();
            // The provider is disposed once distribution has finished and the result has been
            // built.
            using (ICacheStreamProvider provider = StreamProviderFactory.Create())
            {
                IEnumerable<ResourceInfo> resources = DoExport(provider, Task.Extension, Task.DocumentId,
                    Task.InteractiveActions, Task.ExtensionSettings, AccessionCode);
                Distribute((resources).ToArray());
                // Resources must not be empty; First throws otherwise.
                return UriResult(resources.First().Uri);
            }
        }

        protected abstract IEnumerable<ResourceInfo> DoExport(ICacheStreamProvider provider, string extension,
            string documentId, string[] interactiveActionsHistory, IDictionary<string, string> extensionSettings,
            string requestId);
    }
}
