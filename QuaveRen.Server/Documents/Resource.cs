using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A file reports and models use (assembly, logo...).
    /// </summary>
    public sealed class Resource : Document
    {
        public string MimeType { get; set; }
    }
}
