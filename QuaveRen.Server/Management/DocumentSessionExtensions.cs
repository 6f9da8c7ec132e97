/*
 * Reads a document's stored content from a session, with model keys handled separately so that a
 * key can name a specific version.
 */
using System;
using System.IO;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using TeslaDb.Common;

namespace QuaveRen.Server.Management
{
    internal static class DocumentSessionExtensions
    {
        public static Stream GetContent<T>(this IDocumentSession session, string key)
            where T : Document
        {
            if (typeof(T) == typeof(Model))
            {
                var modelKey = KeyFor.Model(key);
                var doc = session.FindModel(modelKey.Id);
                if (doc == null)
                {
                    throw new DocumentNotFoundException(String.Format("Model with specified id '{0}' was not found.", modelKey.Id));
                }
                // The id is checked first, so a missing model throws even when a version is given.
                // A versioned key then reloads that exact version instead of the document found.
                if (modelKey.Version != null)
                {
                    doc = session.Get<Model>(modelKey.Id, modelKey.Version);
                    return session.GetContent(doc);
                }
                return session.GetContent(doc);
            }
            return session.GetContent(session.Get<T>(key));
        }
    }
}
