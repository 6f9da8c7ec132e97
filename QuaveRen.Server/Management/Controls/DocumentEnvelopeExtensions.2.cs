/*
 * Saves an envelope's current value by opening a document session, updating the document stored
 * under the envelope's Id, then applying changes before the session is disposed.
 */
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
    static class DocumentEnvelopeExtensions
    {
        public static void CommitChanges<T>(this IDocumentEnvelope<T> doc) 
            where T : Document
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                session
                    .Update(doc.Id, doc.Value);
                session
                    .ApplyChanges();
            }
        }
    }
}
