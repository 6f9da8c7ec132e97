namespace TeslaDb.Common
{
    public static class DocumentSessionExtensions
    {
        /// <summary>Removes the document from the collection of T and applies the session's changes.</summary>
        public static void Delete<T>(this IDocumentSession session, DocumentId id)
        {
            session.GetCollection<T>().Remove(id);
            session.ApplyChanges();
        }
    }
}
