/*
 * Stores a document with binary content, updating it in place when an existing envelope is passed
 * and adding a new one otherwise, and returns the document id as a string.
 */
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Rest
{
    static class UploadExt
    {
        public static string Put<T>(this TeslaDb.Common.IDocumentCollection<T> collection, T doc, TeslaDb.Common.IDocumentEnvelope<T> existing, byte[] data, string comment)
        {
            TeslaDb.Common.DocumentId id;
            if (existing != null)
            {              
                var type = typeof(T);
                // Only T exactly Report or Model gets a new revision on update, since typeof
                // equality excludes derived types.
                var newRevision = type== typeof(Report) || type== typeof(Model);
                // The existing id is kept, so callers get back the same id they updated.
                collection.Update(existing.Id, doc, stream => { stream.Write(data, 0, data.Length);}, comment, newRevision);
                id = existing.Id;
            }
            else
            {
                id = collection.Add(doc, stream => { stream.Write(data, 0, data.Length); }, comment);
            }

            return (string)id;
        }
    }
}
