using TeslaDb.Common;

namespace QuaveRen.Server.Extensibility
{
    /// <summary>
    /// Base of the documents the server keeps in its store. What the store keeps about a document
    /// besides its value (id, version, author...) is on its envelope.
    /// </summary>
    public abstract class Document
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public DocumentId[] Tags { get; set; }
    }
}
