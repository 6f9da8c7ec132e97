using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// The tags a role gave a document.
    /// </summary>
    public sealed class DocumentTag
    {
        public DocumentId DocumentId { get; set; }

        public DocumentId[] Tags { get; set; }

        public int UserRoleId { get; set; }
    }
}
