/*
 * Converts journal and job types between the server's implementation objects and the Controller
 * data contracts sent over WCF, in both directions. Priorities map one to one by name. Queries and
 * query results are recognised by trying each known concrete type in turn, and anything
 * unrecognised falls back to a plain query or a default result. Jobs round-trip through task
 * definitions stored as property sets.
 */
using System;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Remoting.Extensions
{
    public static class JournalContractExtension
    {
        public static JournalEntryPriority ToDataContract(this JobEntryPriority priority)
        {
            switch (priority)
            {
                case JobEntryPriority.None:
                    return JournalEntryPriority.None;
                case JobEntryPriority.Low:
                    return JournalEntryPriority.Low;
                case JobEntryPriority.Normal:
                    return JournalEntryPriority.Normal;
                case JobEntryPriority.High:
                    return JournalEntryPriority.High;
                case JobEntryPriority.Immediate:
                    return JournalEntryPriority.Immediate;
            }

            // Reached only for a value outside the five named members, such as an integer cast to
            // the enum.
            throw new ArgumentOutOfRangeException("priority");
        }

        public static Controller.Job ToDataContract(this IJob job)
        {
            // The cast requires the concrete Implementation.Job; any other IJob implementation
            // throws InvalidCastException here.
            return new Controller.Job
            {
                Tasks = ((Implementation.Job)job).Tasks.Select<ITaskDefinition, Controller.Task>(ToDataContract).ToArray()
            };
        }

        private static Controller.Task ToDataContract(ITaskDefinition taskDefinition)
        {
            // Tasks cross the wire as the property set from GetProperties and are rebuilt by
            // TaskDefinitionExtensions.FromProperties on the way back.
            return new Controller.Task
            {
                Definition = taskDefinition.GetProperties()
            };
        }

        public static Controller.JournalEntryQuery ToDataContract<TResult>(this IQuery<IJournalEntry, TResult> query)
        {
            {
                // Each block scopes its own variable. The first matching type wins and copies only
                // the Id, or the accession code for job queries.
                var statusQuery = query as Implementation.JournalEntryStatusQuery;
                if (statusQuery != null)
                {
                    return new Controller.JournalEntryStatusQuery
                    {
                        Id = statusQuery.Id
                    };
                }
            }

            {
                var uriQuery = query as Implementation.JournalEntryUriQuery;
                if (uriQuery != null)
                {
                    return new Controller.JournalEntryUriQuery
                    {
                        Id = uriQuery.Id
                    };
                }
            }

            {
                var detailsQuery = query as Implementation.JournalEntryDetailsQuery;
                if (detailsQuery != null)
                {
                    return new Controller.JournalEntryDetailsQuery
                    {
                        Id = detailsQuery.Id
                    };
                }
            }

            {
                var faultQuery = query as Implementation.JournalEntryTaskFaultQuery;
                if (faultQuery != null)
                {
                    return new Controller.JournalEntryTaskFaultQuery
                    {
                        Id = faultQuery.Id
                    };
                }
            }

            {
                var jobQuery = query as Implementation.JournalEntryJobQuery;
                if (jobQuery != null)
                {
                    return new Controller.JournalEntryJobQuery
                    {
                        AccessionCode = jobQuery.AccessionCode
                    };
                }
            }

            // An unknown query type still yields a contract, but one with no identifying data.
            return new Controller.JournalEntryQuery();
        }

        public static IJournalEntry FromDataContract(this Controller.JournalEntry journalEntry)
        {
            return new Implementation.JournalEntry
            {
                AccessionCode = journalEntry.AccessionCode,
                Id = journalEntry.Id,
                Status = journalEntry.Status
            };
        }

        public static IJob FromDataContract(this Controller.Job job)
        {
            // Null jobs and null task arrays are tolerated, and tasks for which FromProperties
            // returns null are left out rather than failing the job.
            if (job == null) return null;

            return new Implementation.Job((job.Tasks ?? new Controller.Task[0])
                .Select(x => FromDataContract(x))
                .Where(x => x != null)
                .ToArray());
        }

        private static ITaskDefinition FromDataContract(this Controller.Task task)
        {
            return TaskDefinitionExtensions.FromProperties(task.Definition);
        }

        /// <summary>
        /// TResult must be compatible with the value carried (JournalEntryStatus, string, IJob,
        /// Implementation.TaskFault or ExceptionDetail); otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        public static TResult FromDataContract<TResult>(this Controller.JournalEntryQueryResult result)
        {
            {
                var statusResult = result as JournalEntryQueryValueResult<JournalEntryStatus>;
                if (statusResult != null)
                {
                    // Casting through object is needed because C# cannot convert a concrete type
                    // straight to a type parameter.
                    return (TResult)(object)statusResult.Value;
                }
            }

            {
                var uriResult = result as JournalEntryQueryValueResult<string>;
                if (uriResult != null)
                {
                    return (TResult)(object)uriResult.Value;
                }
            }

            {
                var jobResult = result as JournalEntryQueryValueResult<Controller.Job>;
                if (jobResult != null)
                {
                    var job = jobResult.Value;
                    // A job value is converted back to an IJob so callers never see the contract
                    // type; a null job stays null.
                    return (TResult)(object)(job != null ? FromDataContract(job) : null);
                }
            }

            {
                var faultResult = result as JournalEntryQueryValueResult<Controller.TaskFault>;
                if (faultResult != null)
                {
                    // The contract fault is copied field by field into the implementation type.
                    return (TResult)(object)new Implementation.TaskFault
                    {
                        Details = faultResult.Value.Details,
                        ErrorCode = faultResult.Value.ErrorCode,
                        ErrorData = faultResult.Value.ErrorData
                    };
                }
            }

            {
                var detailsResult = result as JournalEntryQueryValueResult<ExceptionDetail>;
                if (detailsResult != null)
                {
                    return (TResult)(object)detailsResult.Value;
                }
            }

            // Unrecognised result types give default(TResult), which is null for reference types.
            return default(TResult);
        }
    }
}
