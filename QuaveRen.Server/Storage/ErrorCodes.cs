namespace QuaveRen.Server.Storage
{
  /// <summary>
  /// Server error codes
  /// </summary>
  internal static class ErrorCodes
  {
    /// <summary>
    /// Internal server error
    /// </summary>
    public const int InternalServerError = 500;

    /// <summary>
    /// Failed to save schedule: duplicate 
    /// </summary>
    public const int DuplicateSchedule = 600;

    /// <summary>
    /// Failed to save document: duplicate document name
    /// </summary>
    public const int DuplicateDocumentName = 601;
    /// <summary>
    /// Failed to save document: invalid document name
    /// </summary>
    public const int InvalidDocumentName = 602;
    /// <summary>
    /// Failed to save document: invalid document content
    /// </summary>
    public const int InvalidReportContent = 603;
    /// <summary>
    /// Codes 604 to 617 follow one after another; a new code should take the next free number so
    /// existing values never shift.
    /// </summary>
    public const int InvalidSchedulePolicy = 604;
    public const int ScheduleNotFound = 605;
    public const int InvalidScheduleName = 606;
    public const int InvalidScheduleTemplateData = 607;
    public const int ScheduleTemplateNotFound = 608;
    public const int SubreportIsUsed = 609;
    public const int InvalidUserName = 610;
    public const int DuplicateUserName = 611;

    public const int ReportNotFound = 612;

    public const int InvalidJsonInput = 613;

    public const int AccessDenied = 614;

    public const int DocumentNotFound = 615;

    public const int AuthenticationFailed = 616;
    public const int ValidationFailed = 617;
  }
}
