using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A shared data source.
    /// </summary>
    public sealed class DataSource : Document
    {
        public ConnectionProperties ConnectionProperties { get; set; }

        public bool Transaction { get; set; }
    }
}
