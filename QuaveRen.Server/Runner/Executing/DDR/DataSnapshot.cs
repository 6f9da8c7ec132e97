/*
 * Pairs cached report data with the parameter name-value pairs reused when that data is re-sorted.
 */
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class DataSnapshot
    {
        public DataParameter[] Parameters { get; set; }

        public ReportDataSnapshot Data { get; set; }
    }
}
