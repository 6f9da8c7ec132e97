using System.ServiceModel;
using QuaveRen.Server.ReportServices.Servicing;

namespace QuaveRen.Server.ReportServices.Runtime
{
    /// <summary>A client channel of the designer service.</summary>
    public interface IDesignerServiceChannel : IDesignerService, IClientChannel
    {
    }

    /// <summary>A client channel of the report service.</summary>
    public interface IReportServiceChannel : IReportService, IClientChannel
    {
    }
}
