namespace QuaveRen.Server.Errors
{
   /// <summary>
   /// Error codes.
   /// </summary>
   public static class ErrorCodes
   {
      /// <summary>
      /// Internal Server Error code. Returns if an unknown fault has occurred.
      /// </summary>
      public const string InternalServerError =           "InternalServerError";

      /// <summary>
      /// Duplicate Schedule code. Returns if a schedule with a given name exists already.
      /// </summary>
      public const string DuplicateSchedule =             "DuplicateSchedule";

      /// <summary>
      /// Duplicate Document Name code. Returns if a report with a given name exists already.
      /// </summary>
      public const string DuplicateDocumentName =         "DuplicateDocumentName";

      /// <summary>
      /// Invalid Document Name code. Returns if a report has an invalid name.
      /// </summary>
      public const string InvalidDocumentName =           "InvalidDocumentName";

      /// <summary>
      /// Invalid Report Content code. Returns if a report contains an invalid report XML.
      /// </summary>
      public const string InvalidReportContent =          "InvalidReportContent";

      /// <summary>
      /// Invalid Schedule Policy code. Returns if a schedule policy doesn't pass the validation tests.
      /// </summary>
      public const string InvalidSchedulePolicy =         "InvalidSchedulePolicy";

      /// <summary>
      /// Schedule Not Found code. Returns if a schedule doesn't exist.
      /// </summary>
      public const string ScheduleNotFound =              "ScheduleNotFound";

      /// <summary>
      /// Invalid Schedule Name code. Returns if a schedule has an invalid name.
      /// </summary>
      public const string InvalidScheduleName =           "InvalidScheduleName";

      /// <summary>
      /// Invalid Schedule Template Data code. Returns if a schedule template contain an invalid template.
      /// </summary>
      public const string InvalidScheduleTemplateData =   "InvalidScheduleTemplateData";

      /// <summary>
      /// Schedule Template Not Found code. Returns if a schedule-template doesn't exist.
      /// </summary>
      public const string ScheduleTemplateNotFound =      "ScheduleTemplateNotFound";

      /// <summary>
      /// Subreport Is Used code. Returns if a subreport is used by one or more master reports.
      /// </summary>
      public const string SubreportIsUsed =               "SubreportIsUsed";

      /// <summary>
      /// Invalid User Name code. Returns if a given user name is invalid.
      /// </summary>
      public const string InvalidUserName =               "InvalidUserName";

      /// <summary>
      /// Duplicate User Name code. Returns if a user with the same name already exists.
      /// </summary>
      public const string DuplicateUserName =             "DuplicateUserName";

      /// <summary>
      /// Report Not Found code. Returns if a report doesn't exist.
      /// </summary>
      public const string ReportNotFound =                "ReportNotFound";

      /// <summary>
      /// Invalid JSON Input code. Returns if a json-schema is invalid.
      /// </summary>
      public const string InvalidJsonInput =              "InvalidJsonInput";

      /// <summary>
      /// Access Denied code. Returns if a user has no sufficient access rights.
      /// </summary>
      public const string AccessDenied =                  "AccessDenied";

      /// <summary>
      /// Document not found code. Returns when specific document doesn't exists.
      /// </summary>
      public const string DocumentNotFound =              "DocumentNotFound";

      /// <summary>
      /// Authentication failed code. Returns when clients don't satisfy the authentication rules.
      /// </summary>
      public const string AuthenticationFailed =          "AuthenticationFailed";

      /// <summary>
      /// Validation failed code. Returns when object has invalid properties and can't be sent to the server.
      /// </summary>
      public const string ValidationFailed =              "ValidationFailed";

      /// <summary>
      /// Invalid Export Extension code. Returns when invalid export-extension is provided by a user.
      /// </summary>
      public const string InvalidExportExtension =        "InvalidExportExtension";

      /// <summary>
      /// Master Report Not Found code. Returns when report doesn't have a master report.
      /// </summary>
      public const string MasterReportNotFound =          "MasterReportNotFound";

      /// <summary>
      /// Document not found in cache code. Return when server did not find document in cache and document is absent on storage.
      /// </summary>
      public const string DocumentNotInCache =            "DocumentNotInCache";

   }
}
