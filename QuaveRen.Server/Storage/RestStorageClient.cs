using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Extensibility;
using TeslaDb.Client;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
    /// <summary>
    /// The storage client of the runner, the designer services and the admin site: a document
    /// session and REST calls for one token at the configured store address (connection string
    /// "storage", else appSettings "StoreEndpoint"), plus uploads that the server validates and
    /// describes, and downloads.
    /// </summary>
    public class RestStorageClient : IRestStorageClient
    {
        public RestStorageClient(string authToken, AuditRequestSource requestSource)
            : this(authToken, requestSource, DocumentSession.ResolveEndpoint("storage"))
        {
        }

        public RestStorageClient(string authToken, AuditRequestSource requestSource, string endpoint)
        {
            RequestSource = requestSource;
            Session = new DocumentSession(TeslaDb.Client.RestErrorHandler.ErrorCodeHandle, endpoint, authToken);
            RestClient = Session.Client;
        }

        public AuditRequestSource RequestSource { get; }

        public DocumentSession Session { get; }

        /// <summary>REST calls below "docs/" of the store address.</summary>
        public RestClient RestClient { get; }

        public IUser GetCurrentUser() => Session.GetCurrentUser();

        /// <summary>Uploads a new document.</summary>
        public IDocumentEnvelope<T> Upload<T>(Stream data, UploadOptions options) where T : Document => Upload<T>(DocumentId.Null, data, options);

        /// <summary>Uploads a new document, or new content of the document with the id; the server validates and describes it.</summary>
        public IDocumentEnvelope<T> Upload<T>(DocumentId id, Stream data, UploadOptions options) where T : Document
        {
            var collectionName = Conventions.GetCollectionName<T>();
            var query = new List<string>();
            Add(query, "name", options.Name);
            Add(query, "description", options.Description);
            Add(query, "comment", options.Comment);
            Add(query, "connectionstring", options.ConnectionString);
            if (options.Tags != null && options.Tags.Length > 0) Add(query, "tagId", options.Tags[0]);
            if (options.IsDefault) Add(query, "default", "true");
            if (options.SkipValidation) Add(query, "novalidation", "true");
            if (options.DontPatchReferences) Add(query, "nopatchref", "true");
            Add(query, "overwrite", options.OverwriteBehavior == OverwriteBehavior.ReplaceExisting ? "yes"
                : options.OverwriteBehavior == OverwriteBehavior.CreateNew ? "new" : "no");

            var isNew = ReferenceEquals(id, null) || id.IsNull;
            var url = Uri.EscapeDataString(collectionName) + "/" + (isNew ? string.Empty : Uri.EscapeDataString(id.ToString()) + "/") + "upload?" + string.Join("&", query);
            var answer = RestClient.Send("POST", url, Compress(data), options.MimeType ?? "application/octet-stream");
            var created = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(answer)).Value<string>("Id");
            return Session.Get<T>(created ?? (string)id);
        }

        /// <summary>The content of the document version as a user downloads it (report links named, model versions stamped).</summary>
        public Stream Download<T>(DocumentId id, int? version, DownloadOptions options = default(DownloadOptions)) where T : Document =>
            new MemoryStream(RestClient.Send("GET", VersionUrl<T>(id, version) + "/download", null, null));

        /// <summary>The stored content of the document version.</summary>
        public Stream GetContent<T>(DocumentId id, int? version) where T : Document =>
            new MemoryStream(RestClient.Send("GET", VersionUrl<T>(id, version) + "/content", null, null));

        /// <summary>Downloads the data model with the model id (not the document id).</summary>
        public Stream DownloadModel(string modelId, int? version)
        {
            var model = Session.FindModel(modelId);
            if (model == null) throw new DocumentNotFoundException("models", (DocumentId)modelId);
            return Download<Documents.Model>(model.Id, version);
        }

        public void Dispose() => Session.Dispose();

        private static string VersionUrl<T>(DocumentId id, int? version) =>
            Uri.EscapeDataString(Conventions.GetCollectionName<T>()) + "/" + Uri.EscapeDataString(id + (version.HasValue ? "." + version.Value : string.Empty));

        private static void Add(List<string> query, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                query.Add(name + "=" + Uri.EscapeDataString(value));
        }

        private static byte[] Compress(Stream data)
        {
            using (var buffer = new MemoryStream())
            {
                using (var gzip = new GZipStream(buffer, CompressionMode.Compress, true))
                    data.CopyTo(gzip);
                return buffer.ToArray();
            }
        }
    }
}
