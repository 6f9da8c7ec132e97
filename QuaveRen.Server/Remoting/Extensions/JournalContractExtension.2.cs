/*
 * Converts journal and job objects between the server's own types and the WCF data contracts used
 * by the controller service, in both directions. Outgoing conversions map priorities, jobs and
 * queries. Incoming ones rebuild journal entries, jobs and typed query results, and choose the
 * conversion by the runtime type of each object.
 */
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Remoting.Extensions
{
public static class JournalContractExtension
{
public static JournalEntryPriority ToDataContract( this JobEntryPriority priority )
{
switch ( priority )
{
case JobEntryPriority.None:
return JournalEntryPriority.None;
case JobEntryPriority.Low:
return JournalEntryPriority.Low;
case JobEntryPriority.Normal:
return JournalEntryPriority.Normal;
case JobEntryPriority.High:
return JournalEntryPriority.High;
case JobEntryPriority.Highest:
return JournalEntryPriority.Highest;
default:
// Any priority value outside the known members is rejected rather than mapped to a default.
throw new System.ArgumentOutOfRangeException( "priority" );
}
}

public static Job ToDataContract( this IJob job )
{
// The cast requires the concrete Implementation.Job, so any other IJob implementation throws
// InvalidCastException. Each task becomes a Task contract holding its definition's properties.
Job TryDataContract = new Job { Tasks = ( from x in ( (Implementation.Job)job ).Tasks select x.ToDataContract() ).ToArray() };
return TryDataContract;
}

private static Task ToDataContract( this ITaskDefinition taskDefinition )
{
Task TryDataContract = new Task { Definition = taskDefinition.GetProperties() };
return TryDataContract;
}

public static TResult FromDataContract<TResult>(this JournalEntryQueryResult result)
{
var status = result as JournalEntryQueryValueResult<JournalEntryStatus>;
// Result types are tried in a fixed order. The (TResult)(object) cast throws InvalidCastException
// if the caller asked for a different type than the payload holds.
if (status != null) return (TResult)(object)status.Value;

var uri = result as JournalEntryQueryValueResult<string>;
if (uri != null) return (TResult)(object)uri.Value;

var job = result as JournalEntryQueryValueResult<Job>;
// A null Job payload stays null instead of being converted.
if (job != null) return (TResult)(object)(job.Value != null ? job.Value.FromDataContract() : null);

var fault = result as JournalEntryQueryValueResult<TaskFault>;
if (fault != null)
{
var taskFault = new Implementation.TaskFault
{
Details = fault.Value.Details,
ErrorCode = fault.Value.ErrorCode,
ErrorData = fault.Value.ErrorData
};
return (TResult)(object)taskFault;
}

var details = result as JournalEntryQueryValueResult<ExceptionDetail>;
if (details != null) return (TResult)(object)details.Value;

// A result of none of these shapes gives default(TResult), for example null for a reference type
// or zero for an int.
return default(TResult);
}

public static JournalEntryQuery ToDataContract<TResult>(this IQuery<IJournalEntry, TResult> query)
{
var status = query as Implementation.JournalEntryStatusQuery;
if (status != null) return new JournalEntryStatusQuery { Id = status.Id };

var uri = query as Implementation.JournalEntryUriQuery;
if (uri != null) return new JournalEntryUriQuery { Id = uri.Id };

var details = query as Implementation.JournalEntryDetailsQuery;
if (details != null) return new JournalEntryDetailsQuery { Id = details.Id };

var taskFault = query as Implementation.JournalEntryTaskFaultQuery;
if (taskFault != null) return new JournalEntryTaskFaultQuery { Id = taskFault.Id };

var job = query as Implementation.JournalEntryJobQuery;
// Unlike the other queries, the job query is keyed by accession code rather than by Id.
if (job != null) return new JournalEntryJobQuery { AccessionCode = job.AccessionCode };

// Unknown query types become a bare base query that carries no key.
return new JournalEntryQuery();
}

public static IJournalEntry FromDataContract(this JournalEntry journalEntry)
{
return new Implementation.JournalEntry
{
AccessionCode = journalEntry.AccessionCode,
Id = journalEntry.Id,
Status = journalEntry.Status
};
}

public static IJob FromDataContract(this Job job)
{
if ( job == null )
return null;
return new Implementation.Job(
( from x in job.Tasks ?? new Task[0] select x.FromDataContract() ).Where(x => x != null).ToArray() );
}

private static ITaskDefinition FromDataContract(this Task task)
{
var properties = task.Definition;
return properties.FromProperties();
}
}
}
