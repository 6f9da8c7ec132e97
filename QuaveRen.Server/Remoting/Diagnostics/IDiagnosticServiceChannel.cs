using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// A client channel to a diagnostic service.
    /// </summary>
    public interface IDiagnosticServiceChannel : IDiagnosticService, IClientChannel
    {
    }
}
