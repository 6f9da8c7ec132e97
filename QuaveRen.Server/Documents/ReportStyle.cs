using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A report style; its content is the style file.
    /// </summary>
    public sealed class ReportStyle : Document
    {
    }
}
