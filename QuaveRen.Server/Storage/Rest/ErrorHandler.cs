/*
 * Turns an exception into an anonymous object with an error code, message, data and type name for
 * a REST error body. Checks run in order and the first match decides the shape, so a type matching
 * several checks gets the earlier one. Validation failures add errors and warnings; unknown
 * exceptions fall back to "InternalServerError".
 */
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation;
using System;
using System.Security.Authentication;
using System.ServiceModel;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Rest
{
    class ErrorHandler
    {
        public static object Handle(Exception exception)
        {
            if (exception is FaultException<ExceptionDetail> faultException)
            {
                // Message and type come from the fault's detail, which carries the service-side
                // exception, rather than from the wrapper.
                return new
                {
                    code = "InternalServerError",
                    message = faultException.Detail.Message,
                    details = exception.Data,
                    type = faultException.Detail.Type
                };
            }

            if (exception is ValidationException validationException)
            {
                // A null Result is replaced by ValidationResult.Success so its Errors and Warnings
                // can be read without a null check.
                var errors = validationException.Result ?? ValidationResult.Success;
                return new
                {
                    code = "ValidationFailed",
                    message = exception.Message,
                    details = exception.Data,
                    type = exception.GetType().Name,
                    errors = errors.Errors,
                    warnings = errors.Warnings
                };
            }

            if (exception is AccessDeniedException)
            {
                return GetStandardObjectWithCode(exception, "AccessDenied");
            }

            if (exception is DocumentNotFoundException)
            {
                return GetStandardObjectWithCode(exception,"DocumentNotFound");
            }

            if (exception is AuthenticationException)
            {
                return GetStandardObjectWithCode(exception, "AuthenticationFailed");
            }

            if (exception is ArsException arsException)
            {
                // The exception's own ErrorCode becomes the code, so this branch has no fixed
                // value.
                return GetStandardObjectWithCode(exception, arsException.ErrorCode);
            }

            return GetStandardObjectWithCode(exception, "InternalServerError");
        }

        private static object GetStandardObjectWithCode(Exception exception, string errorCode)
        {
            return new
            {
                code = errorCode,
                message = exception.Message,
                details = exception.Data,
                type = exception.GetType().Name
            };
        }
    }
}
