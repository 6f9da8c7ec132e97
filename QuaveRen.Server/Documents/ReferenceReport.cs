using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A report kept as a reference.
    /// </summary>
    public sealed class ReferenceReport : Document
    {
    }
}
