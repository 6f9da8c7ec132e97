/*
 * Turns the error body of a REST storage response, passed as a JObject, into an exception. It
 * reads ErrorCode and Error and picks an exception type from the code; every branch throws, so the
 * method never returns normally. Validation failures are rebuilt into a ValidationResult so the
 * caller gets the remote errors, warnings and codes.
 */
using System;
using System.Security.Authentication;
using QuaveRen.Server;
using QuaveRen.Server.Errors;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Client
{
    public static class RestErrorHandler
    {
        public static void ErrorCodeHandle(JObject jobject)
        {
            var errorCode = jobject.GetValueIgnoreCase<string>("ErrorCode");
            var errorMessage = jobject.GetValueIgnoreCase<string>("Error");

            switch (errorCode)
            {
                case "AccessDenied":
                    // When ErrorParameters has entries, the exception is built from the first
                    // DocumentId and not from the message; later entries are ignored.
                    var errorParameters = jobject.GetValueIgnoreCase<DocumentId[]>("ErrorParameters");
                    if (errorParameters.Length == 0)
                    {
                        throw new AccessDeniedException(errorMessage);
                    }

                    throw new AccessDeniedException(errorParameters[0]);
                case "DocumentNotFound":
                    throw new DocumentNotFoundException(errorMessage); // tesla document not found
                case "AuthenticationFailed":
                    throw new AuthenticationException(errorMessage); // tesla login failed
                case "InvalidDocumentName":
                // These three codes share one exception type that keeps the code and the message.
                case "DuplicateDocumentName":
                case "MasterReportNotFound":
                    throw new ArsException(errorCode, errorMessage);
                case "ValidationFailed":
                    var errors = JObject.FromObject(jobject).GetValueIgnoreCase<string[]>("Errors");
                    var warnings = JObject.FromObject(jobject).GetValueIgnoreCase<string[]>("Warnings");
                    var errorsInfos = JObject.FromObject(jobject).GetValueIgnoreCase<ErrorInfo[]>("ErrorsInfo");

                    // HasFatalErrors is not set, so the rebuilt result reports false even though
                    // it carries errors.
                    var validationResult = new ValidationResult();
                    validationResult.Errors.AddRange(errors);
                    validationResult.Warnings.AddRange(warnings);
                    validationResult.ErrorsInfo.AddRange(errorsInfos);
                    throw new ValidationException(validationResult);
                default:
                    // Unknown codes land here. Example: code "Timeout" with message "busy" gives
                    // "(#Timeout) busy".
                    throw new InvalidOperationException($"(#{errorCode}) {errorMessage}");
            }
        }
    }
}
