namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Codes of the messages validation reports, carried in <see cref="QuaveRen.Server.Errors.ErrorInfo.ErrorCode"/>.
    /// </summary>
    public static class SystemMessageIds
    {
        public const string UnknownModelContent = "UnknownModelContent";

        public const string InvalidImageContent = "InvalidImageContent";

        public const string UnknownReportType = "UnknownReportType";
    }
}
