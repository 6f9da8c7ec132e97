/*
 * Writes the session's collections to a stream and reads them back. Export walks each collection
 * in the unit of work and lets the export handler adjust each document's value and content. It
 * writes one JSON object, either directly to the stream or as a zip entry with each content stored
 * as its own entry. Import reads the same shape and first maps every old id to the id it will get.
 * For each document it then runs the before-import handlers, updates an existing document or
 * inserts a new one with the exported metadata and ACL, and runs the after-import handlers. The
 * returned mapper translates old ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;

namespace TeslaDb.Engine
{
    /// <summary>
    /// Export and import. The file is one JSON object {DbVersion, Collections: [{Name, Documents:
    /// [{Id, Version, Status, Created, CreatedBy, Modified, ModifiedBy, Comment, Value, Acl, Content}]}]}
    /// with content as base64; as a zip, that object is the entry "documents.json" without Content
    /// and each content is the entry "content/collection/id".
    /// </summary>
    internal sealed partial class RootSession
    {
        private const string DocumentsEntry = "documents.json";
        private const string ContentFolder = "content/";

        public void Export(Stream stream, ExportOptions options)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            options = options ?? new ExportOptions();
            // leaveOpen is true, so disposing the archive in finally completes the zip but leaves
            // the caller's stream open. The archive must be disposed before the stream is read,
            // because a ZipArchive in Create mode writes its central directory on dispose.
            var zip = options.Zip ? new ZipArchive(stream, ZipArchiveMode.Create, true) : null;
            try
            {
                var collections = new JArray();
                foreach (var name in Engine.CollectionNames(Work))
                {
                    // Names are matched ignoring case. A null Include exports every collection; an
                    // empty one exports none.
                    if (options.Include != null && !options.Include.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var documents = new JArray();
                    foreach (var record in Engine.View(name, Work))
                        documents.Add(ExportDocument(name, record, options, zip));
                    collections.Add(new JObject { ["Name"] = name, ["Documents"] = documents });
                }
                var root = new JObject { ["DbVersion"] = DbVersion(), ["Collections"] = collections };
                if (zip != null)
                {
                    // In zip mode documents.json is created only after every content entry, since
                    // ExportDocument adds content entries while the collections are walked.
                    using (var entry = zip.CreateEntry(DocumentsEntry).Open())
                        WriteJson(entry, root);
                }
                else
                {
                    WriteJson(stream, root);
                }
            }
            finally
            {
                zip?.Dispose();
            }
        }

        private JObject ExportDocument(string collectionName, DocRecord record, ExportOptions options, ZipArchive zip)
        {
            // The value is parsed into a new JObject, so the handler can change what is exported
            // without changing the record's stored JSON.
            var value = JObject.Parse(record.Json);
            // The handler gets an envelope with full rights around the very object later stored
            // under "Value", so its edits are what gets written.
            Engine.ExportHandler.RunJson(new BeforeExportToJsonArgs
            {
                CollectionName = collectionName,
                Document = new Envelope<JObject>(record, Operations.All, value)
            });
            var document = new JObject
            {
                ["Id"] = record.Id,
                ["Version"] = record.Version,
                ["Status"] = (int)record.Status,
                ["Created"] = record.Created,
                ["CreatedBy"] = record.CreatedBy,
                ["Modified"] = record.Modified,
                ["ModifiedBy"] = record.ModifiedBy,
                ["Comment"] = record.Comment,
                ["Value"] = value
            };
            if (options.IncludeAcl)
                document["Acl"] = JArray.FromObject(record.Acl);
            // Content is loaded for the record's current version. With a zip it goes through the
            // zip handler into its own entry; without one it goes into "Content" as base64. A
            // document with no content gets neither.
            if (options.IncludeContent)
            {
                var data = Engine.LoadContent(record.Id, record.Version, Work);
                if (data != null && zip != null)
                {
                    var args = new BeforeExportToZipArgs { CollectionName = collectionName, Data = new MemoryStream(data) };
                    Engine.ExportHandler.RunZip(args);
                    using (var entry = zip.CreateEntry(ContentFolder + collectionName + "/" + record.Id).Open())
                    {
                        // The handler may read or replace Data, so a seekable stream is rewound to
                        // copy the whole content from the start.
                        if (args.Data.CanSeek) args.Data.Position = 0;
                        args.Data.CopyTo(entry);
                    }
                }
                else if (data != null)
                {
                    document["Content"] = Convert.ToBase64String(data);
                }
            }
            return document;
        }

        public IImportMapper Import(Stream stream, ImportOptions options)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            options = options ?? new ImportOptions();
            JObject root;
            // Keys are entry paths after "content/", that is "collection/id", matched ignoring
            // case just as Export names them.
            var contents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (options.Zip)
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
                {
                    var entry = zip.GetEntry(DocumentsEntry) ?? throw new InvalidDataException("The archive holds no " + DocumentsEntry + ".");
                    using (var json = entry.Open())
                        root = ReadJson(json);
                    // Every entry under the content folder is read fully into memory, whether or
                    // not a document refers to it.
                    foreach (var item in zip.Entries.Where(e => e.FullName.StartsWith(ContentFolder, StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var data = item.Open())
                        using (var buffer = new MemoryStream())
                        {
                            data.CopyTo(buffer);
                            contents[item.FullName.Substring(ContentFolder.Length)] = buffer.ToArray();
                        }
                    }
                }
            }
            else
            {
                root = ReadJson(stream);
            }

            // Flattens all collections into (collection name, document) pairs. A missing or
            // non-array Collections or Documents counts as empty, and items that are not objects
            // are skipped.
            var items = (root["Collections"] as JArray ?? new JArray()).OfType<JObject>()
                .SelectMany(c => (c["Documents"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(d => new { Collection = c.Value<string>("Name"), Document = d }))
                .ToArray();

            // The first pass registers every new id before any document is written, so
            // before-import handlers can remap references even to documents that come later in the
            // file.
            var mapper = new ImportMapper();
            foreach (var item in items)
                mapper.Add(item.Collection, item.Document.Value<string>("Id"), NewId(item.Collection, item.Document));

            foreach (var item in items)
            {
                var oldId = item.Document.Value<string>("Id");
                var id = (string)mapper.MapId(oldId, item.Collection);
                byte[] data = null;
                if (options.ImportContent)
                {
                    // Content is taken only when ImportContent is set. A base64 "Content" in the
                    // document wins; otherwise the zip entry stored under "collection/oldId" is
                    // used, if there is one.
                    var base64 = item.Document.Value<string>("Content");
                    if (base64 != null) data = Convert.FromBase64String(base64);
                    else contents.TryGetValue(item.Collection + "/" + oldId, out data);
                }
                var args = new BeforeImportHandlerArgs
                {
                    Document = (item.Document["Value"] as JObject ?? new JObject()).DeepClone() as JObject,
                    Data = data,
                    Session = this,
                    Mapper = mapper,
                    Id = new DocumentId(id),
                    CollectionName = item.Collection
                };
                Engine.ImportHandlers.RunBefore(args);

                // A null acl leaves an existing document's ACL as it is. A new document then gets
                // an empty ACL, not the importing user's default entry.
                var acl = options.ImportAcl && item.Document["Acl"] is JArray entries
                    ? entries.OfType<JObject>().Select(AccessControlEntry.FromJson).ToArray()
                    : null;
                var existing = Lookup(id);
                if (existing != null)
                {
                    // An updated role keeps its stored number in "Id", whatever the file says, so
                    // tags that refer to that number stay valid.
                    if (IsRoles(item.Collection))
                        args.Document["Id"] = JObject.Parse(existing.Json)["Id"];
                    // An existing document takes the imported value and content with no new
                    // revision and no comment. The exported metadata is not applied to it.
                    UpdateDocument(item.Collection, id, args.Document, args.Data, null, false, null);
                    if (acl != null)
                    {
                        // The record is read again because UpdateDocument left a newer pending
                        // record. Overwrite replaces the ACL; any other behavior merges the stored
                        // and imported entries.
                        var record = Lookup(id).Copy();
                        record.Acl = options.SharingBehavior == SharingBehavior.Overwrite
                            ? acl
                            : AccessControlEntry.Merge(record.Acl.Concat(acl)).ToArray();
                        // The ACL is written straight to the engine, so no ACL triggers run for
                        // imported ACLs.
                        Engine.Write(Work, record, null);
                    }
                }
                else
                {
                    if (IsRoles(item.Collection))
                        KeepRoleNumber(args.Document);
                    // A new document is inserted under the mapped id with the exported version,
                    // status, dates, authors and comment.
                    InsertDocument(item.Collection, args.Document, args.Data, null, id, Metadata(item.Document), acl ?? new AccessControlEntry[0]);
                }
                Engine.ImportHandlers.RunAfter(new AfterImportHandlerArgs { Session = this, Id = new DocumentId(id), CollectionName = item.Collection });
            }
            return mapper;
        }

        /// <summary>
        /// The id an imported document gets: a role takes the id of the stored role of the same
        /// name; any other document keeps its id unless a document of another collection has it.
        /// </summary>
        private string NewId(string collectionName, JObject document)
        {
            var oldId = document.Value<string>("Id");
            if (IsRoles(collectionName))
            {
                // A role is matched to a stored role by Name, ignoring case. When no name matches,
                // it falls through to the general rule below.
                var name = (document["Value"] as JObject)?.Value<string>("Name");
                var role = Engine.View(DocumentEngine.RolesCollection, Work)
                    .FirstOrDefault(r => string.Equals(JObject.Parse(r.Json).Value<string>("Name"), name, StringComparison.OrdinalIgnoreCase));
                if (role != null) return role.Id;
            }
            if (string.IsNullOrEmpty(oldId)) return ObjectId.NewId().ToString();
            var existing = Lookup(oldId);
            // An id already used in the same collection is kept, so importing again updates that
            // document. For example, "a1" stored in "Orders" and imported for "orders" stays "a1";
            // imported for "Users", it gets a fresh id.
            return existing == null || string.Equals(existing.Collection, collectionName, StringComparison.OrdinalIgnoreCase)
                ? oldId
                : ObjectId.NewId().ToString();
        }

        /// <summary>An imported role keeps its number (document tags refer to it) unless another role has it.</summary>
        private void KeepRoleNumber(JObject role)
        {
            var number = role.Value<int?>("Id").GetValueOrDefault();
            // A missing, zero or negative number is left for InsertDocument, which assigns the
            // next role number.
            if (number <= 0) return;
            var taken = Engine.View(DocumentEngine.RolesCollection, Work).Any(r => JObject.Parse(r.Json).Value<int?>("Id") == number);
            // A number already used by a stored role is cleared to 0 so InsertDocument assigns a
            // new one. Otherwise the number is kept and passed to the engine's KeepRoleIdAbove.
            if (taken) role["Id"] = 0;
            else Engine.KeepRoleIdAbove(number);
        }

        /// <summary>
        /// Fields missing from the file fall back to version 1, status 0, the current time for both
        /// dates, and null authors and comment.
        /// </summary>
        private static DocRecord Metadata(JObject document) => new DocRecord
        {
            Version = document.Value<int?>("Version") ?? 1,
            Status = (DocumentStatus)(document.Value<int?>("Status") ?? 0),
            Created = document.Value<DateTime?>("Created") ?? DateTime.Now,
            CreatedBy = document.Value<string>("CreatedBy"),
            Modified = document.Value<DateTime?>("Modified") ?? DateTime.Now,
            ModifiedBy = document.Value<string>("ModifiedBy"),
            Comment = document.Value<string>("Comment")
        };

        private static bool IsRoles(string collectionName) =>
            string.Equals(collectionName, DocumentEngine.RolesCollection, StringComparison.OrdinalIgnoreCase);

        private static void WriteJson(Stream stream, JObject root)
        {
            // Writes UTF-8 without a byte order mark. leaveOpen is true, so disposing the writer
            // flushes it but leaves the caller's stream or zip entry to its owner.
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 65536, true))
            using (var json = new JsonTextWriter(writer))
                root.WriteTo(json);
        }

        private static JObject ReadJson(Stream stream)
        {
            // Dates are parsed as DateTime tokens so Metadata can read them with Value<DateTime?>.
            // The encoding is detected from a byte order mark when one is present.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 65536, true))
            using (var json = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.DateTime })
                return JObject.Load(json);
        }

        private sealed class ImportMapper : IImportMapper
        {
            /// <summary>
            /// Keys are "collection/oldId", compared ignoring case.
            /// </summary>
            private readonly Dictionary<string, string> _ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public void Add(string collectionName, string oldId, string newId)
            {
                // Documents without an id are not registered. If the same key appears twice, the
                // last new id wins.
                if (!string.IsNullOrEmpty(oldId))
                    _ids[collectionName + "/" + oldId] = newId;
            }

            public DocumentId MapId(string oldId, string collectionName)
            {
                if (oldId == null) return null;
                // A leading "$" is stripped, and unknown ids pass through unchanged. For example,
                // MapId("$x", "Orders") looks up "Orders/x" and, with no entry, returns "x".
                var id = oldId.StartsWith("$", StringComparison.Ordinal) ? oldId.Substring(1) : oldId;
                string newId;
                return new DocumentId(_ids.TryGetValue(collectionName + "/" + id, out newId) ? newId : id);
            }
        }
    }
}
