/*
 * Adds persistence helpers to document envelopes: delete, commit, rename, and a count of the
 * reports that refer to a model. Each helper opens its own session from ServiceFactory. Writes
 * call ApplyChanges before the using block disposes that session, so no helper shares a session
 * with its caller.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Management
{
    internal static class DocumentEnvelopeExtensions
    {
        public static void Delete<T>(this IDocumentEnvelope<T> doc)
            where T : Document
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                session.Delete<T>(doc.Id);
                session.ApplyChanges();
            }
        }

        public static void CommitChanges<T>(this IDocumentEnvelope<T> doc)
            where T : Document
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                session.Update(doc.Id, doc.Value, null, false);
                session.ApplyChanges();
            }
        }

        public static int ReportCount(this IDocumentEnvelope<Model> model)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                // Count runs inside the using block, so the query is enumerated before the session
                // is disposed. A report matches when its ModelId equals model.Value.Id.
                return session.Find<Report>(d => d.Value.ModelId == model.Value.Id).Count();
            }
        }

        public static void Rename<T>(this IDocumentEnvelope<T> doc, string newName, string comment = null)
            where T : Document
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                var value = doc.Value;
                value.Name = newName;
                // The comment is always passed, but its flag is true only for a non-empty comment;
                // null or "" go with false.
                var addComment = !String.IsNullOrEmpty(comment);
                session.GetCollection<T>()
                       .Update(doc.Id, doc.Value, comment, addComment);
                session.ApplyChanges();
            }
        }
    }
}
