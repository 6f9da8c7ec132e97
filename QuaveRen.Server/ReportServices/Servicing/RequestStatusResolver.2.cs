/*
 * Builds the status report for one request from the journal. It first asks the journal for the
 * entry's status, then maps it onto a RequestState. Only a completed entry triggers a second query
 * for its URI, and only a faulted one a query for its fault details. Any exception from these
 * queries, or an unknown status, makes the state Unavailable instead of escaping to the caller.
 */
using System;
using System.Linq;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using JournalEntryStatus = QuaveRen.Server.Journal.JournalEntryStatus;

namespace QuaveRen.Server.ReportServices.Servicing
{
    static class RequestStatusResolver
    {
        public static RequestInfo GetRequestStatus(this IJournal journal, Guid requestId)
        {
            // RequestId is set before the try block, so it is present even when the state ends up
            // Unavailable.
            var result = new RequestInfo { RequestId = requestId.ToString() };
            try
            {
                JournalEntryStatus entryStatus = journal.Select(new JournalEntryStatusQuery(requestId));
                switch (entryStatus)
                {
                    case JournalEntryStatus.Completed:
                        result.State = RequestState.Accomplished;
                        result.PrimaryUrl = journal.Select(new JournalEntryUriQuery(requestId));
                        break;
                    case JournalEntryStatus.Cancelled:
                        result.State = RequestState.Cancelled;
                        break;
                    case JournalEntryStatus.Faulted:
                        result.State = RequestState.Rejected;
                        TaskFault failure = journal.Select(new JournalEntryTaskFaultQuery(requestId));
                        // With no stored fault the request is still reported as Rejected, but
                        // without error details.
                        if (failure != null)
                        {
                            result.Exception = new ExceptionDetail(failure.Details);
                            result.ErrorCode = failure.ErrorCode;
                            result.ErrorData = failure.ErrorData;
                        }
                        break;
                    case JournalEntryStatus.Waiting:
                        result.State = RequestState.Pending;
                        break;
                    case JournalEntryStatus.Running:
                        result.State = RequestState.Running;
                        break;
                    default:
                        // This is caught below, so an unknown status becomes Unavailable.
                        throw new ArgumentOutOfRangeException(nameof(entryStatus));
                }
            }
            catch (Exception)
            {
                // Fields set before a failing follow-up query remain set; only State is
                // overwritten.
                result.State = RequestState.Unavailable;
            }
            return result;
        }
    }
}
