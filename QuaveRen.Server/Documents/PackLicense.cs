using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A license pack.
    /// </summary>
    public sealed class PackLicense : Document
    {
    }
}
