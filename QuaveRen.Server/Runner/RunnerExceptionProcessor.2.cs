/*
 * Converts a task's exception into a TaskFault after unwrapping any
 * CrossAppDomainExceptionWrapper. ReportException and ArsException map to faults carrying their
 * error code and parameters. Any other exception, or a failure while mapping, falls through to a
 * fault built from exception detail.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Storage;

using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner
{
	internal static class RunnerExceptionProcessor
	{
		static readonly Type[] FatalErrorTypes = {
			typeof (OutOfMemoryException)
		};
		
		public static TaskFault ProcessException(Exception exception)
		{
			var nested = exception as CrossAppDomainExceptionWrapper;
			if (nested != null)
			{
				exception = nested.WrappedException;
			}

			bool fatal = false;

			try
			{
				DiagContext.Runner.TraceVerbose("Task failed with error: " + exception.Message);

				fatal = IsFatalError(exception);
				var reportException = exception as ReportException;
				if (reportException != null)
				{
					reportException = reportException.RewrapReportException();
					// The rewrapped exception's code gets a "ReportError." prefix, so code X
					// becomes "ReportError.X".
					return TaskFault.Create(reportException, "ReportError." + reportException.ErrorCode, reportException.ErrorData);
				}

				var arsException = exception as ArsException;
				if (arsException != null)
				{
					return TaskFault.Create(arsException, arsException.ErrorCode, arsException.Parameters);
				}
			}
			catch (Exception failure)
			{
				// Errors raised while classifying are traced and swallowed, so the caller still
				// gets the generic fault below.
				DiagContext.Runner.TraceError("A runner error occurred. Error message: " + failure.Message);
				DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + failure.StackTrace);
			}

			// A CrossAppDomainExceptionDetail carried by the fault is reused; otherwise a new
			// ExceptionDetail wraps the exception.
			var detail =
				(exception as FaultException<CrossAppDomainExceptionDetail>)
					.IfNotNull(f => f.Detail.Value, new ExceptionDetail(exception));
			return TaskFault.Create(detail, null, null);
		}

		private static bool IsFatalError(Exception error)
		{
			if (error == null) return false;

			if (FatalErrorTypes.Contains(error.GetType()))
			{
				return true;
			}

			// Faults from another domain or from WCF are compared by detail type name against
			// FatalErrorTypes full names, so a detail naming System.OutOfMemoryException counts as
			// fatal.
			var errorDetail = (error as FaultException<CrossAppDomainExceptionDetail>).IfNotNull(fe => fe.Detail.Value) ??
							  (error as FaultException<System.ServiceModel.ExceptionDetail>).IfNotNull(fe => fe.Detail);

			return
				errorDetail.IfNotNull(d => d.Type).IfNotNull(
					type => FatalErrorTypes.Any(x => x.FullName == type));
		}
	}
}
