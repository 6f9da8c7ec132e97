/*
 * Returns every report, model, theme or style document as an array sorted by Name. Each call opens
 * a fresh session and scans the whole collection.
 */
using System.Linq;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Management
{
    internal static class DocumentStore
    {
        public static IDocumentEnvelope<Report>[] Reports()
        {
            return GetDocs<Report>();
        }

        public static IDocumentEnvelope<Model>[] Models()
        {
            return GetDocs<Model>();
        }

        public static IDocumentEnvelope<Theme>[] Themes()
        {
            return GetDocs<Theme>();
        }

        public static IDocumentEnvelope<ReportStyle>[] Styles()
        {
            return GetDocs<ReportStyle>();
        }

        private static IDocumentEnvelope<T>[] GetDocs<T>() where T : Document
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                // ToArray runs inside the using block, so callers get a complete array that no
                // longer depends on the disposed session.
                return session.GetCollection<T>()
                              .Scan()
                              .OrderBy(x => x.Value.Name)
                              .ToArray();
            }
        }
    }
}
