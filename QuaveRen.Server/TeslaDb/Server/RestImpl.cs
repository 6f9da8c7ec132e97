using System;
using System.Globalization;
using System.IO;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Server
{
    /// <summary>Request helpers the store's own routes share with the routes an application adds.</summary>
    public static class RestImpl
    {
        /// <summary>
        /// Splits "id.version" (or "id/version", "id?version") at the last separator: "r1.5" gives
        /// ("r1", 5); a suffix that is no number is dropped; with lastVersion the number is not used.
        /// </summary>
        public static Tuple<DocumentId, int?> ParseVersion(string idrev, bool lastVersion)
        {
            int? revision = null;
            var separatorPosition = (idrev ?? string.Empty).LastIndexOfAny(new[] { '.', '/', '?' });
            if (separatorPosition < 0)
                return Tuple.Create((DocumentId)idrev, revision);

            var revisionString = idrev.Substring(separatorPosition + 1);
            var id = (DocumentId)idrev.Substring(0, separatorPosition);
            int revisionNumber;
            if (!lastVersion && int.TryParse(revisionString, NumberStyles.Integer, CultureInfo.InvariantCulture, out revisionNumber))
                revision = revisionNumber;
            return Tuple.Create(id, revision);
        }

        /// <summary>
        /// Answers with the content of the document version named by idrev, as an attachment whose
        /// file name getFileName gives. processContent may replace the stream before it is sent.
        /// </summary>
        public static void ReadDocumentContentImpl(IOwinContext ctx, string collectionName, string idrev,
            Func<IDocumentSession, IDocumentEnvelope<JObject>, Stream, Stream> processContent, Func<Type, JObject, string> getFileName)
        {
            var idver = ParseVersion(idrev, false);
            var result = ctx.OpenDocumentSession(session =>
            {
                var collection = session.GetCollection(collectionName);
                var document = collection.Get(idver.Item1, idver.Item2);
                if (document == null)
                    throw new DocumentNotFoundException(collectionName, idver.Item1);
                Stream content = collection.OpenContentRead(document);
                if (processContent != null)
                    content = processContent(session, document, content);
                Type type = null;
                try
                {
                    type = session.GetDocumentType(collectionName);
                }
                catch (ArgumentException)
                {
                }
                var fileName = getFileName == null ? null : getFileName(type, document.Value);
                using (content)
                using (var buffer = new MemoryStream())
                {
                    content.CopyTo(buffer);
                    return Tuple.Create(buffer.ToArray(), fileName);
                }
            });
            if (!string.IsNullOrEmpty(result.Item2))
                ctx.Response.Headers.Set("Content-Disposition", "attachment; filename=\"" + result.Item2.Replace("\"", "") + "\"");
            ctx.WriteBytesAsync(result.Item1, "application/octet-stream", 200).Wait();
        }
    }
}
