/*
 * Defines the string error codes the server reports, which the class summary ties to
 * RestException. Every value repeats its member name except two: InvalidVersion holds
 * "InvalidVersionNumber", and ArErrorCodePrefix holds the prefix "ReportError." rather than a
 * code. All members are compile-time constants except NoAgentsAvailable, which is a static field.
 * Because of that, it is read at run time instead of being copied into calling assemblies, and it
 * cannot appear in a switch case label or an attribute argument. Plain comments group the later
 * codes by area, such as assembly upload, license and settings, but these headings are only
 * comments and bind nothing to a caller.
 */
using System.Resources;

namespace QuaveRen.Server
{
    /// <summary>
    /// Error codes for the RestException
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// Report error code prefix
        /// </summary>
        public const string ArErrorCodePrefix = "ReportError.";

        /// <summary>
        /// InternalServerError
        /// </summary>
        public const string InternalServerError = "InternalServerError";

        /// <summary>
        /// DuplicateSchedule
        /// </summary>
        public const string DuplicateSchedule = "DuplicateSchedule";

        /// <summary>
        /// DuplicateDocumentName
        /// </summary>
        public const string DuplicateDocumentName = "DuplicateDocumentName";

        /// <summary>
        /// InvalidDocumentName
        /// </summary>
        public const string InvalidDocumentName = "InvalidDocumentName";

        /// <summary>
        /// InvalidReportContent
        /// </summary>
        public const string InvalidReportContent = "InvalidReportContent";

        /// <summary>
        /// InvalidSchedulePolicy
        /// </summary>
        public const string InvalidSchedulePolicy = "InvalidSchedulePolicy";

        /// <summary>
        /// ScheduleNotFound
        /// </summary>
        public const string ScheduleNotFound = "ScheduleNotFound";

        /// <summary>
        /// InvalidScheduleName
        /// </summary>
        public const string InvalidScheduleName = "InvalidScheduleName";

        /// <summary>
        /// InvalidScheduleTemplateData
        /// </summary>
        public const string InvalidScheduleTemplateData = "InvalidScheduleTemplateData";

        /// <summary>
        /// InvalidEmbeddedImage
        /// </summary>
        public const string InvalidEmbeddedImage = "InvalidEmbeddedImage";

        /// <summary>
        /// ScheduleTemplateNotFound
        /// </summary>
        public const string ScheduleTemplateNotFound = "ScheduleTemplateNotFound";

        /// <summary>
        /// SubreportIsUsed
        /// </summary>
        public const string SubreportIsUsed = "SubreportIsUsed";

        /// <summary>
        /// InvalidUserName
        /// </summary>
        public const string InvalidUserName = "InvalidUserName";

        /// <summary>
        /// SelfDepriveAdminRights
        /// </summary>
        public const string SelfDepriveAdminRights = "SelfDepriveAdminRights";

        /// <summary>
        /// DisableSelf
        /// </summary>
        public const string DisableSelf = "DisableSelf";

        /// <summary>
        /// DeleteSelf
        /// </summary>
        public const string DeleteSelf = "DeleteSelf";

        /// <summary>
        /// AssemblyIsUsed
        /// </summary>
        public const string AssemblyIsUsed = "AssemblyIsUsed";

        /// <summary>
        /// DuplicateUserName
        /// </summary>
        public const string DuplicateUserName = "DuplicateUserName";

        /// <summary>
        /// ReportNotFound
        /// </summary>
        public const string ReportNotFound = "ReportNotFound";

        /// <summary>
        /// InvalidJsonInput
        /// </summary>
        public const string InvalidJsonInput = "InvalidJsonInput";

        /// <summary>
        /// BadRequest
        /// </summary>
        public const string BadRequest = "BadRequest";

        /// <summary>
        /// AuthenticationFailed
        /// </summary>
        public const string AuthenticationFailed = "AuthenticationFailed";

        /// <summary>
        /// AccessDenied
        /// </summary>
        public const string AccessDenied = "AccessDenied";

        /// <summary>
        /// DocumentNotFound
        /// </summary>
        public const string DocumentNotFound = "DocumentNotFound";

        /// <summary>
        /// ValidationFailed
        /// </summary>
        public const string ValidationFailed = "ValidationFailed";

        /// <summary>
        /// MasterReportNotFound
        /// </summary>
        public const string MasterReportNotFound = "MasterReportNotFound";

        /// <summary>
        /// CannotDeleteDefaultTheme
        /// </summary>
        public const string CannotDeleteDefaultTheme = "CannotDeleteDefaultTheme";

        /// <summary>
        /// DataSetIsUsed
        /// </summary>
        public const string DataSetIsUsed = "DataSetIsUsed";

        /// <summary>
        /// DataSourceIsUsed
        /// </summary>
        public const string DataSourceIsUsed = "DataSourceIsUsed";

        /// <summary>
        /// DataSourceIsUsedInReport
        /// </summary>
        public const string DataSourceIsUsedInReport = "DataSourceIsUsedInReport";

        /// <summary>
        /// DataSourceNotFound
        /// </summary>
        public const string DataSourceNotFound = "DataSourceNotFound";

        /// <summary>
        /// ScheduleTemplateIsUsed
        /// </summary>
        public const string ScheduleTemplateIsUsed = "ScheduleTemplateIsUsed";

        /// <summary>
        /// TagIsRoleRoot
        /// </summary>
        public const string TagIsRoleRoot = "TagIsRoleRoot";

        /// <summary>
        /// SetAdminRootTag
        /// </summary>
        public const string SetAdminRootTag = "SetAdminRootTag";

        /// <summary>
        /// ModelIsUsed
        /// </summary>
        public const string ModelIsUsed = "ModelIsUsed";

        /// <summary>
        /// CodeBasedReportClassNotFound
        /// </summary>
        public const string CodeBasedReportClassNotFound = "CodeBasedReportClassNotFound";

        /// <summary>
        /// InvalidExportExtension
        /// </summary>
        public const string InvalidExportExtension = "InvalidExportExtension";

        /// <summary>
        /// NoLicense
        /// </summary>
        public const string NoLicense = "NoLicense";

        /// <summary>
        /// LicenseExpired
        /// </summary>
        public const string LicenseExpired = "LicenseExpired";

        /// <summary>
        /// MasterIsUsed
        /// </summary>
        public const string MasterIsUsed = "MasterIsUsed";

        /// <summary>
        /// ImageIsUsed
        /// </summary>
        public const string ImageIsUsed = "ImageIsUsed";

        /// <summary>
        /// StyleSheetIsUsed
        /// </summary>
        public const string StyleSheetIsUsed = "StyleSheetIsUsed";

        /// <summary>
        /// ModelConnectionStringCannotBeChanged
        /// </summary>
        public const string ModelConnectionStringCannotBeChanged = "ModelConnectionStringCannotBeChanged";

        /// <summary>
        /// ModelConnectionStringValidation
        /// </summary>
        public const string ModelConnectionStringValidation = "ModelConnectionStringValidation";

        /// <summary>
        /// DocumentNotInCache
        /// </summary>
        public const string DocumentNotInCache = "DocumentNotInCache";

        /// <summary>
        /// CannotMoveTag
        /// </summary>
        public const string CannotMoveTag = "CannotMoveTag";
        /// <summary>
        /// CannotRenameTag
        /// </summary>
        public const string CannotRenameTag = "CannotRenameTag";
        /// <summary>
        /// PasswordRecoveryUrlError
        /// </summary>
        public const string PasswordRecoveryUrlError = "PasswordRecoveryUrlError";

        /// <summary>
        /// StreamCantBeRead
        /// </summary>
        public const string StreamCantBeRead = "StreamCantBeRead";
        /// <summary>
        /// InvalidUserDataPassed
        /// </summary>
        public const string InvalidUserDataPassed = "InvalidUserDataPassed";

        /// <summary>
        /// LoggingError
        /// </summary>
        public const string LoggingError = "LoggingError";

        /// <summary>
        /// InvalidRolesPassed
        /// </summary>
        public const string InvalidRolesPassed = "InvalidRolesPassed";

        /// <summary>
        /// EmailNotUnique
        /// </summary>
        public const string EmailNotUnique = "EmailNotUnique";

        /// <summary>
        /// InvalidVersionNumber
        /// </summary>
        public const string InvalidVersion = "InvalidVersionNumber";

        /// <summary>
        /// NoPage
        /// </summary>
        public const string NoPage = "NoPage";

        /// <summary>
        /// PrinterIsUsed
        /// </summary>
        public const string PrinterIsUsed = "PrinterIsUsed";

        /// <summary>
        /// NoAgentsAvailable
        /// </summary>        
        public static string NoAgentsAvailable = "NoAgentsAvailable";

        /// <summary>
        /// InvalidRequest
        /// </summary>
        public const string InvalidRequest = "InvalidRequest";

        /// <summary>
        /// AgentIdsNotFound
        /// </summary>
        public const string AgentIdsNotFound = "AgentIdsNotFound";

        /// <summary>
        /// PrinterNotFound
        /// </summary>
        public const string PrinterNotFound = "PrinterNotFound";

        /// <summary>
        /// AgentNotFound
        /// </summary>
        public const string AgentNotFound = "AgentNotFound";

        /// <summary>
        /// NoActivateAgent
        /// </summary>
        public const string NoActivateAgent = "NoActivateAgent";

        /// <summary>
        /// InvalidEmail
        /// </summary>
        public const string InvalidEmail = "InvalidEmail";

        /// <summary>
        /// MissedRequiredUserFields
        /// </summary>
        public const string MissedRequiredUserFields = "MissedRequiredUserFields";
        /// <summary>
        /// JobIsCancelled
        /// </summary>
        public const string JobIsCancelled = "JobIsCancelled";

        /// <summary>
        /// FailedToLocateElement
        /// </summary>
        public const string FailedToLocateElement = "FailedToLocateElement";

        // Assembly Upload Error Codes
        public const string AssemblyFailedToLoad = "AssemblyFailedToLoad";
        /// <summary>
        /// This is the second code under the assembly upload heading. Its value keeps the word Into
        /// exactly as the name does, so callers that compare strings must match this spelling.
        /// </summary>
        public const string NoReportsFoundIntoAssembly = "NoReportsFoundIntoAssembly";

        /// <summary>
        /// The codes from here to AssemblyBadQuaveRenReference each name one separate reason
        /// an assembly is rejected. Keep the values distinct, since nothing in this class checks
        /// for duplicates.
        /// </summary>
        public const string AssemblyIncorrectImageRuntime = "AssemblyIncorrectImageRuntime";
        /// <summary>
        /// As with the rest of this group, the value repeats the name, so a client can match on
        /// either the constant or the literal text and get the same result.
        /// </summary>
        public const string AssemblyNoPublicKeyToken = "AssemblyNoPublicKeyToken";
        public const string AssemblyBadTargetPlatform = "AssemblyBadTargetPlatform";
        public const string AssemblyBadReference = "AssemblyBadReference";
        /// <summary>
        /// This is the last code of the group the summary above describes, and the QuaveRen part of
        /// the name is carried into the value unchanged.
        /// </summary>
        public const string AssemblyBadQuaveRenReference = "AssemblyBadQuaveRenReference";

        //CodeDom.AssemblyParsing error codes
        public const string AssemblyNoReportsCreated = "AssemblyNoReportsCreated";
        /// <summary>
        /// Like AssemblyNoReportsCreated just above, this sits under the CodeDom.AssemblyParsing
        /// heading, and the heading is only a comment, so nothing restricts which code may raise
        /// it.
        /// </summary>
        public const string AssemblyCannotCastReport = "AssemblyCannotCastReport";
        public const string AssemblyReportCreateFailed = "AssemblyReportCreateFailed";
        public const string AssemblyReportMissingCtor = "AssemblyReportMissingCtor";
        public const string AssemblyCannotInstantiate = "AssemblyCannotInstantiate";
        /// <summary>
        /// UnknownSharedPolicyTemplateContent and InvalidSharedPolicyTemplate are two distinct
        /// strings, so code that compares values keeps an unknown template content apart from an
        /// invalid template.
        /// </summary>
        public const string UnknownSharedPolicyTemplateContent = "UnknownSharedPolicyTemplateContent";
        public const string InvalidSharedPolicyTemplate = "InvalidSharedPolicyTemplate";
        public const string UnsupportedDocumentType = "UnsupportedDocumentType";
        /// <summary>
        /// AssemblyNotFound and NoAssemblyResourceId are separate values, one naming a missing
        /// assembly and the other a missing resource id, so a handler can tell the two apart.
        /// </summary>
        public const string AssemblyNotFound = "AssemblyNotFound";
        public const string NoAssemblyResourceId = "NoAssemblyResourceId";

        /// <summary>
        /// SubreportMapperMapTo and the next code stand outside any headed group, and their values
        /// end in MapTo exactly as the names do.
        /// </summary>
        public const string SubreportMapperMapTo = "SubreportMapperMapTo";
        public const string DrillthroughMapperMapTo = "DrillthroughMapperMapTo";

        // Can't be converted to RdfFile error codes
        public const string ScriptsAreNotAllowed = "ScriptsAreNotAllowed";
        /// <summary>
        /// These fall under the heading about what cannot be converted to RdfFile. Each value is
        /// its member name, and the four codes from ScriptsAreNotAllowed to InvalidReportClassName
        /// are all distinct.
        /// </summary>
        public const string OleObjectsAreNotSupported = "OleObjectsAreNotSupported";
        public const string SectionReportValidationFailed = "SectionReportValidationFailed";
        public const string InvalidReportClassName = "InvalidReportClassName";

        /// <summary>
        /// No heading marks the codes from here to SecurityProviderTestingIsNotSupported. By their
        /// names they span semantic-model connections, host and URI checks, account recovery and
        /// security provider tests.
        /// </summary>
        public const string ReportIsNotBoundToSemanticModel = "ReportIsNotBoundToSemanticModel";
        public const string InvalidSemanticConnectionString = "InvalidSemanticConnectionString";
        public const string InvalidHost = "InvalidHost";
        /// <summary>
        /// InvalidHost and InvalidUri are kept as two codes, so a handler matching on values can
        /// report a bad host apart from a bad URI.
        /// </summary>
        public const string InvalidUri = "InvalidUri";
        /// <summary>
        /// ConnectionStringNotProvided and MissedConnectionString, a few lines below, have
        /// different values, so code that checks for one does not catch the other.
        /// </summary>
        public const string ConnectionStringNotProvided = "ConnectionStringNotProvided";
        public const string ProviderNotSpecifiedInConnectionString = "ProviderNotSpecifiedInConnectionString";
        public const string CannotCreateConnection = "CannotCreateConnection";
        public const string MissedConnectionString = "MissedConnectionString";
        public const string InvalidUserNameOrEmail = "InvalidUserNameOrEmail";
        public const string InvalidRecoveryKey = "InvalidRecoveryKey";
        /// <summary>
        /// UserNameOrEmailNotPassed and UserNameOrPasswordNotPassed share their first words, so a
        /// prefix or partial comparison cannot tell them apart; only the full value does.
        /// </summary>
        public const string UserNameOrEmailNotPassed = "UserNameOrEmailNotPassed";
        public const string UserNameOrPasswordNotPassed = "UserNameOrPasswordNotPassed";
        public const string FailedSendEmail = "FailedSendEmail";
        public const string TokenNotPassed = "TokenNotPassed";
        public const string NotificationUrlIsNotSet = "NotificationUrlIsNotSet";
        /// <summary>
        /// SecurityProviderTestFailed and SecurityProviderTestingIsNotSupported are separate
        /// values, one for a test that ran and failed and the other for a provider that cannot be
        /// tested.
        /// </summary>
        public const string SecurityProviderTestFailed = "SecurityProviderTestFailed";
        public const string SecurityProviderTestingIsNotSupported = "SecurityProviderTestingIsNotSupported";

        // risp document error codes
        public const string UnknownReportType = "UnknownReportType";
        /// <summary>
        /// This starts the risp document group, where each code names one kind of rejected content
        /// and each value equals its member name.
        /// </summary>
        public const string UnknownModelContent = "UnknownModelContent";
        public const string InvalidDefaultStyleSchema = "InvalidDefaultStyleSchema";
        public const string InvalidResourceContent = "InvalidResourceContent";
        /// <summary>
        /// InvalidHelpUrl sits in the risp group and differs from InvalidUri above, so the two are
        /// not interchangeable when matched by value.
        /// </summary>
        public const string InvalidHelpUrl = "InvalidHelpUrl";
        public const string InvalidDataSourceContent = "InvalidDataSourceContent";
        public const string InvalidDataSetContent = "InvalidDataSetContent";
        public const string InvalidImageContent = "InvalidImageContent";

        // License error codes
        public const string InvalidSerialKey = "InvalidSerialKey";
        /// <summary>
        /// InvalidLicense and InvalidSerialKey are distinct from NoLicense and LicenseExpired,
        /// declared earlier in the class, which gives four separate license-related values.
        /// </summary>
        public const string InvalidLicense = "InvalidLicense";

        // Role error codes
        public const string DuplicateRole = "DuplicateRole";

        /// <summary>
        /// NoDataSets and InvalidName follow the role heading without one of their own. InvalidName
        /// differs from InvalidDocumentName, InvalidScheduleName and InvalidUserName, so a handler
        /// must check the exact value.
        /// </summary>
        public const string NoDataSets = "NoDataSets";
        public const string InvalidName = "InvalidName";

        // Settings error codes
        public const string InvalidSmtpSettings = "InvalidSmtpSettings";

        public const string InvalidDbEntity = "InvalidDbEntity";

        /// <summary>
        /// IncorrectSmtpSettings and InvalidSmtpSettings above are different strings, so code
        /// comparing values treats them as two separate errors.
        /// </summary>
        public const string IncorrectSmtpSettings = "IncorrectSmtpSettings";
    }
}
