using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Contains extension methods for <see cref="T:TeslaDb.Common.IDocumentEnvelope`1" />.
    /// </summary>
    internal static class DocumentEnvelopeExtensions
    {
        /// <summary>
        /// Commit changes of document.
        /// </summary>
        /// <typeparam name="T">Type of the document.</typeparam>
        /// <param name="doc">Document to update.</param>
        public static void CommitChanges<T>(this IDocumentEnvelope<T> doc) where T : Document
        {
            // A new session is opened and disposed on every call, so each commit is applied by
            // itself and is not batched with other pending work.
            using (IDocumentSession session = ServiceFactory.Get<IDocumentSession>())
            {
                // The document is written back under its existing Id.
                session.Update(doc.Id, doc.Value, (string)null, false);
                session.ApplyChanges();
            }
        }
    }
}
