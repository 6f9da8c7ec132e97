using QuaveRen.Server.Extensibility;
using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A tag documents are grouped by.
    /// </summary>
    public sealed class Tag : Document
    {
        public bool IsSystem { get; set; }

        public bool IsFavorites { get; set; }

        public DocumentId[] ChildTags { get; set; }
    }
}
