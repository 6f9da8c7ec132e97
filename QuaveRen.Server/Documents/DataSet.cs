using QuaveRen.Server.Extensibility;
using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A shared data set over a shared data source.
    /// </summary>
    public sealed class DataSet : Document
    {
        public DocumentId DataSourceId { get; set; }
    }
}
