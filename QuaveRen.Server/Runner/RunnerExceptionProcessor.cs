/*
 * Turns an exception from a runner task into a TaskFault for the caller. A cross-app-domain
 * wrapper is unwrapped first; ReportException and ArsException become faults carrying their error
 * codes and data. Any other exception, or an error raised while classifying it, falls back to a
 * fault built from exception detail.
 */
using System;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Remoting;
using GrapeCity.QuaveRen;
using ReportException = GrapeCity.QuaveRen.ReportException;

namespace QuaveRen.Server.Runner
{
    internal static class RunnerExceptionProcessor
    {
        public static TaskFault ProcessException(Exception exception)
        {
            // The wrapped exception is classified in place of the wrapper, so its type decides the
            // branch below.
            if (exception is CrossAppDomainExceptionWrapper)
            {
                exception = (exception as CrossAppDomainExceptionWrapper).WrappedException;
            }

            try
            {
                DiagContext.Runner.TraceVerbose("Task failed with error: " + exception.Message);
                var fatalError = IsFatalError(exception);
                
                var reportError = exception as ReportException;
                if (reportError != null)
                {
                    // The report exception is rewrapped before its code and data are read.
                    reportError = Utils.RewrapReportException(reportError);
                    // The code is prefixed, so an ErrorCode of "X" becomes "ReportError.X".
                    return TaskFault.Create(
                        reportError,
                        "ReportError." + reportError.ErrorCode,
                        reportError.ErrorData);
                }
                
                var arsError = exception as ArsException;
                if (arsError != null)
                {
                    return TaskFault.Create(arsError, arsError.ErrorCode, arsError.Parameters);
                }
            }
            catch (Exception e)
            {
                // An error while classifying is only traced, and control falls through to the
                // generic fault below.
                DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
            }

            // Uses detail already carried by a FaultException of CrossAppDomainExceptionDetail
            // when present; otherwise a new ExceptionDetail is built from the exception.
            return TaskFault.Create(
                (exception as FaultException<CrossAppDomainExceptionDetail>)
                .IfNotNull(f => f.Detail.Value)
                ?? new ExceptionDetail(exception));
        }

        private static readonly Type[] FatalErrorTypes =
        {
            typeof(OutOfMemoryException),
        };

        private static bool IsFatalError(Exception error)
        {
            if (error == null) return false;
            // Matching is by exact type, so subclasses of a listed type are not counted as fatal.
            if (FatalErrorTypes.Contains(error.GetType())) return true;

            // For fault exceptions, the type name recorded in the fault detail is used instead.
            var exceptionDetail =
                (error as FaultException<CrossAppDomainExceptionDetail>).IfNotNull(fe => fe.Detail.Value)
                ?? (error as FaultException<ExceptionDetail>).IfNotNull(fe => fe.Detail);

            // The detail's Type string is compared with each listed type's FullName, such as
            // "System.OutOfMemoryException".
            return exceptionDetail.IfNotNull(
                        d => d.Type)
                .IfNotNull(type => FatalErrorTypes.Any(x => x.FullName == type));
        }
    }
}
