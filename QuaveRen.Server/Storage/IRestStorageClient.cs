/*
 * Contract for a disposable storage client that uploads a document stream with options and returns
 * its envelope, and downloads a document's stream, its content or a model by id and optional
 * version.
 */
using System;
using System.IO;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Storage
{
    public interface IRestStorageClient : IDisposable
    {
        IDocumentEnvelope<T> Upload<T>(DocumentId id, Stream data, UploadOptions options) where T : Document;
        /// <summary>
        /// A null version is passed through as it is; the default options leave ResolveNames false.
        /// </summary>
        Stream Download<T>(DocumentId id, int? version, DownloadOptions options = default(DownloadOptions)) where T : Document;
        Stream GetContent<T>(DocumentId id, int? version) where T : Document;
        Stream DownloadModel(string modelId, int? version);
    }
}
