/*
 * Defines two enums made mostly of aliases: DateDomain has five distinct values, and the
 * byte-backed ReportEngineType has two.
 */
namespace QuaveRen.Server.Implementation
{
    public enum DateDomain
    {
        DateTime,
        Day,
        Month,
        MonthFixedYear,
        Year,
        /// <summary>
        /// None, Normal and Future equal DateTime, and Date and Calendar equal Day, so code cannot
        /// tell an alias from its target.
        /// </summary>
        None = DateTime,
        Normal = DateTime,
        Future = DateTime,
        Date = Day,
        Calendar = Day
    }

    public enum ReportEngineType : byte
    {
        QuaveRen,
        Stryker,
        QuaveRen8 = QuaveRen,
        ARDX = QuaveRen,
        AR = QuaveRen,
        PageReport = Stryker,
        DDR = Stryker,
        DDRceport = Stryker
    }
}
