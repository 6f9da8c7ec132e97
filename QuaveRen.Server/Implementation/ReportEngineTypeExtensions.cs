/*
 * Maps between report engine types and report types in both directions. Any enum value without a
 * mapping throws ArgumentOutOfRangeException.
 */
using System;

using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Implementation
{
    public static class ReportEngineTypeExtensions
    {
        /// <summary>
        /// Only Stryker and QuaveRen are mapped, to Store and Persistent. A round trip from
        /// Transient therefore comes back as Store, and one from Volatile as Persistent.
        /// </summary>
        public static ReportType ToReportType(this ReportEngineType reportEngineType)
        {
            switch (reportEngineType)
            {
                case ReportEngineType.Stryker:
                    return ReportType.Store;
                case ReportEngineType.QuaveRen:
                    return ReportType.Persistent;
                default:
                    // Also reached for undefined numeric values cast to the enum.
                    throw new ArgumentOutOfRangeException("reportEngineType");
            }
        }

        /// <summary>
        /// Not the exact inverse: Transient and Store both map to Stryker, Persistent and Volatile
        /// to QuaveRen.
        /// </summary>
        public static ReportEngineType ToRendererType(this ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.Transient:
                case ReportType.Store:
                    return ReportEngineType.Stryker;
                case ReportType.Persistent:
                case ReportType.Volatile:
                    return ReportEngineType.QuaveRen;
                default:
                    throw new ArgumentOutOfRangeException("reportType");
            }
        }
    }
}
