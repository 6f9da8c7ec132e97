/*
 * Maps an exception to the error contract a service returns. Its kind is checked in a fixed order,
 * and the first match decides.
 */
using System;
using System.ServiceModel;
using QuaveRen.Server.Errors;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using TeslaDb.Common;
using ExceptionDetail = QuaveRen.Server.ReportServices.Contracts.Errors.ExceptionDetail;

namespace QuaveRen.Server.ReportServices.Utilities
{
    /// <summary>
    /// Turns the exceptions of the services into the error contracts returned to their clients.
    /// </summary>
    internal static class ErrorExtensions
    {
        /// <summary>
        /// Kinds not matched below fall through to a generic ExceptionError named after the
        /// exception type; for example, an InvalidOperationException gives Name
        /// "InvalidOperationException".
        /// </summary>
        public static Error ConvertToError(this Exception e)
        {
            if (e == null) throw new ArgumentNullException("e");

            var aggregate = e as AggregateException;
            // Only an aggregate with exactly one inner exception is unwrapped, recursively. One
            // with zero or several inner exceptions reaches the generic case at the end.
            if (aggregate != null && aggregate.InnerExceptions.Count == 1)
                return aggregate.InnerException.ConvertToError();

            // Validation failures list their errors and warnings; every error is critical.
            var validation = e as ValidationException;
            if (validation != null)
            {
                var error = new ValidationError { Name = "Validation failed", Description = validation.Message };
                if (validation.Result != null)
                {
                    error.Errors.AddRange(validation.Result.Errors);
                    error.Warnings.AddRange(validation.Result.Warnings);
                }
                return error;
            }

            // A fault of another service carries that service's exception details.
            var fault = e as FaultException<System.ServiceModel.ExceptionDetail>;
            // A fault whose Detail is null is not handled here and ends in the generic case.
            if (fault != null && fault.Detail != null)
                return new ExceptionError { Name = fault.Detail.Type, Description = fault.Detail.Message, Exception = new ExceptionDetail(fault.Detail) };

            var ars = e as ArsException;
            // The ArsException's ErrorCode serves as both Name and ErrorCode, and its Parameters
            // are passed on.
            if (ars != null)
                return new ExceptionError { Name = ars.ErrorCode, Description = ars.Message, ErrorCode = ars.ErrorCode, Parameters = ars.Parameters, Exception = new ExceptionDetail(ars) };

            if (e is AccessDeniedException)
                return new ExceptionError { Name = "Access denied", Description = e.Message, ErrorCode = "AccessDenied", Exception = new ExceptionDetail(e) };

            // Require in StorageDescriptionExtensions throws this exception, so a missing document
            // reaches the client with error code "DocumentNotFound".
            if (e is DocumentNotFoundException)
                return new ExceptionError { Name = "Not found", Description = e.Message, ErrorCode = "DocumentNotFound", Exception = new ExceptionDetail(e) };

            return new ExceptionError { Name = e.GetType().Name, Description = e.Message, Exception = new ExceptionDetail(e) };
        }
    }
}
