using System;
using System.IO;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting.Diagnostics;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Storage
{
    /// <summary>Where the server keeps its documents and how it starts the store.</summary>
    public class StorageConfiguration
    {
        /// <summary>The database file of the store.</summary>
        public FileInfo DbFile { get; set; }

        /// <summary>An export (.zip or .json) loaded into the store when it is opened; null for none.</summary>
        public FileInfo ImportFile { get; set; }

        /// <summary>Milliseconds a temporary document is kept, and how often expired ones are removed; 0 keeps them.</summary>
        public int TemporaryExpirationPeriod { get; set; }

        public bool OverwriteExistingDatabase { get; set; }
    }

    /// <summary>
    /// The server's document store: opens (or first imports) the database file and removes
    /// expired temporary documents while it is open.
    /// </summary>
    public sealed class StorageBox : IDisposable
    {
        private TemporaryStorageExpirationDaemon _daemon;

        public StorageBox(IServiceProvider serviceProvider, StorageConfiguration configuration)
        {
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (configuration.DbFile == null) throw new ArgumentException("No database file is configured.", nameof(configuration));

            Store = ArsDocumentStore.Create(serviceProvider, configuration.OverwriteExistingDatabase, configuration.DbFile,
                configuration.ImportFile, configuration.TemporaryExpirationPeriod);
            if (configuration.TemporaryExpirationPeriod > 0)
                _daemon = new TemporaryStorageExpirationDaemon(Store, configuration.TemporaryExpirationPeriod);
        }

        public IDocumentEngine Store { get; private set; }

        public void Dispose()
        {
            if (_daemon != null)
            {
                _daemon.Dispose();
                _daemon = null;
            }
            if (Store != null)
            {
                Store.Dispose();
                Store = null;
            }
        }
    }

    /// <summary>Diagnostic tests of the document store, run by the diagnostics host.</summary>
    public class DiagnosticsFixture
    {
        /// <summary>Checks that the store opens and holds the current schema version.</summary>
        [DiagnosticTest(Category = Categories.Storage, AreParametersRequired = true)]
        public void DiagnoseStorage(IDocumentEngine store)
        {
            int? version;
            using (var session = store.OpenSession<IRootSession>(Users.LocalAdmin))
                version = session.DbVersion();
            DiagAssert.That(version == ArsDocumentStore.SchemaVersion,
                DiagMessage.Create("Diag_StorageIsAvailable", version),
                DiagMessage.Create("Diag_StorageVersionMismatch", version, ArsDocumentStore.SchemaVersion),
                DiagMessage.Create("Diag_Storage"));
        }
    }
}
