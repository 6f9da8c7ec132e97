namespace QuaveRen.Server.Implementation
{
    public enum DateDomain
    {
        DateTime,
        Day,
        Month,
        MonthFixedYear,
        Year
    }

    public enum ReportEngineType : byte
    {
        QuaveRen,
        Stryker
    }
}
