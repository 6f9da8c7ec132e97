/*
 * Builds a RequestInfo for a request from the journal. The journal is asked first for the entry's
 * status, and then, depending on that status, for its URI or its task fault. RequestId is always
 * filled in. Any failure along the way ends in the Unavailable state.
 */
using System;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Servicing {
  internal static class RequestStatusResolver {
    public static RequestInfo GetRequestStatus ( this IJournal journal, Guid requestId ) {
      RequestInfo result = new RequestInfo {
        RequestId = requestId.ToString()
      };
      try {
        JournalEntryStatus entryStatus = journal.Select<JournalEntryStatus>( new JournalEntryStatusQuery( requestId ) );
        switch ( entryStatus ) {
          case JournalEntryStatus.Accomplished:
            result.State = RequestState.Accomplished;
            // Only Accomplished entries trigger this second query for the primary URL.
            result.PrimaryUrl = journal.Select<string>( new JournalEntryUriQuery( requestId ) );
            break;
          case JournalEntryStatus.Cancelled:
            result.State = RequestState.Cancelled;
            break;
          case JournalEntryStatus.Rejected:
            result.State = RequestState.Rejected;
            var taskFault = journal.Select<TaskFault>( new JournalEntryTaskFaultQuery( requestId ) );
            // A Rejected entry without a recorded fault keeps its Exception, ErrorCode and
            // ErrorData unset.
            if ( taskFault != null ) {
              result.Exception = taskFault.Details.IfNotNull( x => new ExceptionDetail( x ) );
              result.ErrorCode = taskFault.ErrorCode;
              result.ErrorData = taskFault.ErrorData;
            }
            break;
          case JournalEntryStatus.Pending:
            result.State = RequestState.Pending;
            break;
          case JournalEntryStatus.Running:
            result.State = RequestState.Running;
            break;
          default:
            // This exception is caught just below, so an unknown status is reported as Unavailable
            // rather than thrown.
            throw new ArgumentOutOfRangeException( "entryStatus" );
        }
      } catch {
        result.State = RequestState.Unavailable;
      }
      return result;
    }
  }
}
