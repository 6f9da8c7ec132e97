using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A style sheet for reports; its content is the style sheet file.
    /// </summary>
    public sealed class StyleSheet : Document
    {
    }
}
