/*
 * Storage helpers for semantic models. They upload a model, or a per-user model draft, through the
 * REST storage client, targeting the existing document's id or DocumentId.Null when none is found.
 * They also read a document's content stream, where model keys may carry a version.
 */
using System;
using System.IO;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Management.Data
{
    internal static class Extensions
    {
        /// <summary>
        /// Uploads the semantic model to the server.
        /// </summary>
        public static IDocumentEnvelope<Model> UploadModel(this RestStorageClient client, string id, Stream data, string name, string comment, OverwriteBehavior overwriteBehavior = OverwriteBehavior.ReplaceExisting)
        {
            var document = client.Session.FindModel(id);
            return client.Upload<Model>(document?.Id ?? DocumentId.Null, data, new UploadOptions
                {
                    Name = name,
                    Comment = comment,
                    OverwriteBehavior = overwriteBehavior
                });
        }

        public static IDocumentEnvelope<ModelDraft> SaveModelDraft(this RestStorageClient client, string modelId, string userName, Stream data, string name)
        {
            var document = client.Session.FindModelDraft(modelId, userName);

            return client.Upload<ModelDraft>(document?.Id ?? DocumentId.Null, data, new UploadOptions
            {
                Name = name
            });
        }

        public static Stream GetContent<T>(this IDocumentSession session, string key) where T : Document
        {
            if (typeof(T) == typeof(Model))
            {
                // KeyFor.Model splits the key into an id and an optional version. A missing model
                // throws before any version is looked up, and a null version yields the latest
                // content.
                var modelKey = KeyFor.Model(key);

                var doc = session.FindModel(modelKey.Id);
                if (doc == null)
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<Model>(), (DocumentId)modelKey.Id);

                var version = modelKey.Version;
                return version != null ? session.GetContent(session.Get<Model>((DocumentId)modelKey.Id, version)) : session.GetContent(doc);
            }

            // Other document types use the key as the document id directly.
            return session.GetContent(session.Get<T>((DocumentId)key));
        }
    }
}
