/*
 * Translates journal data between the remoting contracts and the server's implementation types.
 * Select dispatches a contract query by its runtime type to the matching implementation query and
 * wraps the answer in a typed value result. Jobs, entries and priorities have converters in both
 * directions, and task faults are converted outward only. Tasks travel as property sets: outgoing
 * definitions are flattened with GetProperties and rebuilt with FromProperties on the way back.
 */
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;
using System;
using System.Linq;
using implementation = QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Controller.Remoting
{
	/// <summary>
	/// Journal-realated items conversion tools.
	/// </summary>
	internal static class JournalExtension
	{
		public static JournalEntryQueryResult Select(this IJournal journal, JournalEntryQuery query)
		{
			// Each branch tests one query type in turn and the first match returns, so the order
			// only matters if a contract type derives from another.
			var statusQueryContract = query as JournalEntryStatusQuery;
			if (statusQueryContract != null)
			{
				var result = new JournalEntryQueryValueResult<JournalEntryStatus>();
				result.Value = journal.Select(new implementation.JournalEntryStatusQuery(statusQueryContract.Id));
				return result;
			}

			var uriQueryContract = query as JournalEntryUriQuery;
			if (uriQueryContract != null)
			{
				var result = new JournalEntryQueryValueResult<string>();
				result.Value = journal.Select(new implementation.JournalEntryUriQuery(uriQueryContract.Id));
				return result;
			}

			var detailsQueryContract = query as JournalEntryDetailsQuery;
			if (detailsQueryContract != null)
			{
				var result = new JournalEntryQueryValueResult<System.ServiceModel.ExceptionDetail>();
				result.Value = journal.Select(new implementation.JournalEntryDetailsQuery(detailsQueryContract.Id));
				return result;
			}

			var taskFaultQueryContract = query as JournalEntryTaskFaultQuery;
			if (taskFaultQueryContract != null)
			{
				var result = new JournalEntryQueryValueResult<TaskFault>();
				result.Value = ToDataContract(journal.Select(new implementation.JournalEntryTaskFaultQuery(taskFaultQueryContract.Id)));
				return result;
			}

			var jobQueryContract = query as JournalEntryJobQuery;
			if (jobQueryContract != null)
			{
				var result = new JournalEntryQueryValueResult<Job>();
				var job = journal.Select(new implementation.JournalEntryJobQuery(jobQueryContract.AccessionCode));
				// The job is converted only when the journal found one, and the query's accession
				// code is stamped on every task of the result.
				result.Value = job != null ? job.ToDataContract(jobQueryContract.AccessionCode) : null;
				return result;
			}

			// A query of any other type yields null rather than an exception.
			return null;
		}

		public static IJobEntry FromDataContract(this JournalEntry entry)
		{
			// A null accession code becomes an empty string, while priority and job go through the
			// converters below.
			return new implementation.JobEntry(
				entry.AccessionCode ?? string.Empty,
				FromDataContract(entry.Priority),
				entry.MergePolicy,
				entry.ScheduledTime,
				FromDataContract(entry.Job));
		}

		public static IJob FromDataContract(this Job job)
		{
			// A null task array is treated as empty, and tasks whose definition converts to null
			// are dropped from the job.
			return new implementation.Job((job.Tasks ?? new Task[0])
				.Select(x => FromDataContract(x))
				.Where(x => x != null)
				.ToArray());
		}

		public static JobEntryPriority FromDataContract(this JournalEntryPriority priority)
		{
			switch (priority)
			{
				case JournalEntryPriority.Quick:
					return JobEntryPriority.Quick;
				case JournalEntryPriority.Low:
					return JobEntryPriority.Low;
				case JournalEntryPriority.Normal:
					return JobEntryPriority.Normal;
				case JournalEntryPriority.Immediate:
					return JobEntryPriority.Immediate;
			}
			// Any value outside the four named members, such as an integer cast to the enum,
			// throws here.
			throw new ArgumentOutOfRangeException("priority");
		}

		public static JournalEntry ToDataContract(this IJournalEntry entry)
		{
			// Result and job are only available when the details are the persistent kind;
			// otherwise both stay null in the contract.
			var persistentJournalEntryDetails = entry.Details as Controller.Journal.PersistentJournalEntryDetails;
			byte[] result = null;
			if (persistentJournalEntryDetails != null && persistentJournalEntryDetails.Result != null)
			{
				result = persistentJournalEntryDetails.Result.ToDataContract();
			}

			Job job = null;
			if (persistentJournalEntryDetails != null && persistentJournalEntryDetails.Job != null)
			{
				job = persistentJournalEntryDetails.Job.ToDataContract(entry.AccessionCode);
			}

			return new JournalEntry 
			{
				Id = entry.Id,
				AccessionCode = entry.AccessionCode,
				Priority = JournalEntryPriority.Normal, // Priority is persisted only with the task, as it affects Route
				Status = entry.Status,
				ScheduledTime = entry.ScheduledTime,
				Job = job,
				Details = result
			};
		}

		public static Job ToDataContract(this IJob job, string accessionCode)
		{
			// The cast assumes the implementation Job type, and every task gets the same accession
			// code through the private converter below.
			return new Job
			{
				Tasks = ((implementation.Job)job)
					.Tasks
					.Select(x => x.ToDataContract(accessionCode))
					.ToArray()
			};
		}

		public static JournalEntryPriority ToDataContract(this JobEntryPriority priority)
		{
			switch (priority)
			{
				case JobEntryPriority.Quick:
					return JournalEntryPriority.Quick;
				case JobEntryPriority.Low:
					return JournalEntryPriority.Low;
				case JobEntryPriority.Normal:
					return JournalEntryPriority.Normal;
				case JobEntryPriority.Immediate:
					return JournalEntryPriority.Immediate;
			}
			// As in the opposite direction, any value outside the four named members throws.
			throw new ArgumentOutOfRangeException("priority");
		}

		private static Task ToDataContract(this QuaveRen.Server.Execution.ITaskDefinition taskDefinition, string accessionCode)
		{
			var properties = taskDefinition.GetProperties();
			// Only the properties and accession code carry data here; the id is Guid.Empty and the
			// last argument an empty string.
			return new Task(Guid.Empty, accessionCode, properties, "");
		}

		private static QuaveRen.Server.Execution.ITaskDefinition FromDataContract(this Task task)
		{
			return task.Definition.FromProperties();
		}

		/// <summary>
		/// Copies the three fault fields one to one into the contract type.
		/// </summary>
		public static TaskFault ToDataContract(implementation.TaskFault taskFault)
		{
			return new TaskFault
			{
				Details = taskFault.Details,
				ErrorCode = taskFault.ErrorCode,
				ErrorData = taskFault.ErrorData
			};
		}
	}
}
