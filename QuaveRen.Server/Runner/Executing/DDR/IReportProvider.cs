/*
 * Downloads a report as a stream and returns its name, model id and model version through out
 * parameters; the version may be null.
 */
using System.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal interface IReportProvider
    {
        Stream Download(string id, out string reportName, out string modelId, out int? modelVersion);
    }
}
