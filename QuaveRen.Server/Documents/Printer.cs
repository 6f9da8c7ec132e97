using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A printer reports may be printed on.
    /// </summary>
    public sealed class Printer : Document
    {
    }
}
