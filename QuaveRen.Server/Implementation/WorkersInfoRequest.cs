using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a request for information about workers.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Not needed")]
    public sealed class WorkersInfoRequest
    {
        /// <summary>
        /// Constructs request.
        /// </summary>
        public WorkersInfoRequest()
        {
        }
    }
}
