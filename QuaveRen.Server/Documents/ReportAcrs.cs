using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// The operations on a report document beyond the store's own.
    /// </summary>
    public static class ReportAcrs
    {
        /// <summary>
        /// Scheduling the report (running it by a policy).
        /// </summary>
        public const Operations ExecutePolicy = (Operations)0x800;
    }
}
