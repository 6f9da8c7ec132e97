/*
 * Fetches a section report by id; the name is passed by ref, so it can be read and overwritten.
 */
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing.AR
{
    interface IReportProvider
    {
        SectionReport Download(string reportId, ref string reportName);
    }
}
