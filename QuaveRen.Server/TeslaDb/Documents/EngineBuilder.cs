using System;
using System.Collections.Generic;
using System.IO;
using TeslaDb.Common;
using TeslaDb.Engine;

namespace TeslaDb.Documents
{
    /// <summary>Configures and opens a document engine over one database file.</summary>
    public class EngineBuilder
    {
        private readonly List<Type> _documentTypes = new List<Type>();
        private readonly DocumentEngineTriggers _triggers = new DocumentEngineTriggers();
        private readonly DocumentEngineImportHandlers _importHandlers = new DocumentEngineImportHandlers();
        private readonly ExportHandler _exportHandler = new ExportHandler();

        /// <summary>The database file; created when missing.</summary>
        public FileInfo DbFile { get; set; }

        /// <summary>Start from an empty database, dropping the file's data.</summary>
        public bool CreateNew { get; set; }

        /// <summary>
        /// Milliseconds a new document keeps until its ExpirationDate, when the document has such a
        /// field and leaves it unset; 0 sets none.
        /// </summary>
        public int TemporaryExpirationPeriod { get; set; }

        public EngineBuilder AddDocumentType<T>()
        {
            if (!_documentTypes.Contains(typeof(T)))
                _documentTypes.Add(typeof(T));
            return this;
        }

        public EngineBuilder WithTriggers(Action<DocumentEngineTriggers> configure)
        {
            configure(_triggers);
            return this;
        }

        public EngineBuilder WithImportHandlers(Action<DocumentEngineImportHandlers> configure)
        {
            configure(_importHandlers);
            return this;
        }

        public EngineBuilder WithExportHandler(Action<ExportHandler> configure)
        {
            configure(_exportHandler);
            return this;
        }

        public IDocumentEngine Build()
        {
            if (DbFile == null) throw new InvalidOperationException("No database file is set.");
            return new DocumentEngine(DbFile.FullName, CreateNew, TemporaryExpirationPeriod, _documentTypes, _triggers, _importHandlers, _exportHandler);
        }
    }
}
