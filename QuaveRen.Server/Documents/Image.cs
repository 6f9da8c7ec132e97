using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// An image reports use.
    /// </summary>
    public sealed class Image : Document
    {
        public string MimeType { get; set; }

        public byte[] Thumbnail { get; set; }
    }
}
