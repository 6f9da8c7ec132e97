using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Documents
{
    /// <summary>
    /// An imported document before it is stored. Handlers may replace Document and Data; Id is
    /// the id the document gets in the store.
    /// </summary>
    public class BeforeImportHandlerArgs
    {
        public JObject Document { get; set; }

        /// <summary>The document's content, or null when it has none or content is not imported.</summary>
        public byte[] Data { get; set; }

        public IDocumentSession Session { get; internal set; }

        public IImportMapper Mapper { get; internal set; }

        public DocumentId Id { get; internal set; }

        public string CollectionName { get; internal set; }
    }

    /// <summary>An imported document after it is stored.</summary>
    public class AfterImportHandlerArgs
    {
        public IDocumentSession Session { get; internal set; }

        public DocumentId Id { get; internal set; }

        public string CollectionName { get; internal set; }
    }

    /// <summary>The import handlers of an engine, by document type, run in the order added.</summary>
    public class DocumentEngineImportHandlers
    {
        private readonly List<Tuple<string, Action<BeforeImportHandlerArgs>>> _before = new List<Tuple<string, Action<BeforeImportHandlerArgs>>>();
        private readonly List<Tuple<string, Action<AfterImportHandlerArgs>>> _after = new List<Tuple<string, Action<AfterImportHandlerArgs>>>();

        public void BeforeImport<T>(Action<BeforeImportHandlerArgs> handler) => _before.Add(Tuple.Create(Conventions.GetCollectionName<T>(), handler));

        public void AfterImport<T>(Action<AfterImportHandlerArgs> handler) => _after.Add(Tuple.Create(Conventions.GetCollectionName<T>(), handler));

        internal void RunBefore(BeforeImportHandlerArgs args)
        {
            foreach (var handler in _before)
                if (string.Equals(handler.Item1, args.CollectionName, StringComparison.OrdinalIgnoreCase))
                    handler.Item2(args);
        }

        internal void RunAfter(AfterImportHandlerArgs args)
        {
            foreach (var handler in _after)
                if (string.Equals(handler.Item1, args.CollectionName, StringComparison.OrdinalIgnoreCase))
                    handler.Item2(args);
        }
    }

    /// <summary>A document about to be written to a JSON export; its Value may be changed.</summary>
    public class BeforeExportToJsonArgs
    {
        public string CollectionName { get; internal set; }

        public IDocumentEnvelope<JObject> Document { get; internal set; }
    }

    /// <summary>Document content about to be written to a zip export; Data may be replaced.</summary>
    public class BeforeExportToZipArgs
    {
        public string CollectionName { get; internal set; }

        public Stream Data { get; set; }
    }

    /// <summary>The export handlers of an engine, run for every exported document in the order added.</summary>
    public class ExportHandler
    {
        private readonly List<Action<BeforeExportToJsonArgs>> _json = new List<Action<BeforeExportToJsonArgs>>();
        private readonly List<Action<BeforeExportToZipArgs>> _zip = new List<Action<BeforeExportToZipArgs>>();

        public void BeforeExportToJsonHandler(Action<BeforeExportToJsonArgs> handler) => _json.Add(handler);

        public void BeforeExportToZipHandlerToZip(Action<BeforeExportToZipArgs> handler) => _zip.Add(handler);

        internal void RunJson(BeforeExportToJsonArgs args)
        {
            foreach (var handler in _json) handler(args);
        }

        internal void RunZip(BeforeExportToZipArgs args)
        {
            foreach (var handler in _zip) handler(args);
        }
    }
}
