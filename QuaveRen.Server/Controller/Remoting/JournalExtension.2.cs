/*
 * Converts journal data between the remoting contract types and the server's journal and job
 * implementation types, and answers remoting journal queries. Select tests the incoming query
 * against each known query type in turn, rebuilds it as the matching implementation query, runs it
 * against the journal and wraps the converted value in a typed result. The FromDataContract and
 * ToDataContract extensions map entries, jobs, tasks, priorities and task faults in each
 * direction. Jobs are converted task by task through each task's property set.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Controller.Remoting
{
	using Controller = QuaveRen.Server.Remoting.Controller;

	internal static class JournalExtension
	{
		public static JournalEntryQueryResult Select(
			this IJournal journal,
			JournalEntryQuery query)
		{

			// single
			var statusQuery = query as Controller.JournalEntryStatusQuery;
			// Each branch is tried in order and the first type match wins; a query of any other
			// type falls through to the null return at the end.
			if (statusQuery != null)
			{
				return new JournalEntryQueryValueResult<JournalEntryStatus>
				{
					Value = journal.Select(new Implementation.JournalEntryStatusQuery(statusQuery.Id))
				};
			}

			var uriQuery = query as Controller.JournalEntryUriQuery;
			if (uriQuery != null)
			{
				return new JournalEntryQueryValueResult<string>
				{
					Value = journal.Select(new Implementation.JournalEntryUriQuery(uriQuery.Id))
				};
			}

			var detailsQuery = query as Controller.JournalEntryDetailsQuery;
			if (detailsQuery != null)
			{
				return new JournalEntryQueryValueResult<System.ServiceModel.ExceptionDetail>
				{
					Value = journal.Select(new Implementation.JournalEntryDetailsQuery(detailsQuery.Id))
				};
			}

			var faultQuery = query as Controller.JournalEntryTaskFaultQuery;
			if (faultQuery != null)
			{
				return new JournalEntryQueryValueResult<Controller.TaskFault>
				{
					Value = ToDataContract(journal.Select(new Implementation.JournalEntryTaskFaultQuery(faultQuery.Id)))
				};
			}

			var jobQuery = query as Controller.JournalEntryJobQuery;
			if (jobQuery != null)
			{
				// A missing job gives a result whose Value is null rather than a null result, so
				// the caller still gets a typed answer for a recognised query.
				var job = journal.Select(new Implementation.JournalEntryJobQuery(jobQuery.AccessionCode));
				return new JournalEntryQueryValueResult<Controller.Job>
				{
					Value = job != null ? job.ToDataContract(jobQuery.AccessionCode) : null
				};
			}

			return null;
		}


		public static IJobEntry FromDataContract(this JournalEntry entry)
		{
			// A null accession code on the contract becomes an empty string, and priority goes
			// through the enum mapping below, so an undefined priority value throws
			// ArgumentOutOfRangeException here.
			return new JobEntry(
				entry.AccessionCode ?? string.Empty,
				entry.Priority.FromDataContract(),
				entry.MergePolicy,
				entry.ScheduledTime,
				entry.Job.FromDataContract());
		}

		public static IJob FromDataContract(this Controller.Job job)
		{
			// A null Tasks array is treated as empty, and any task whose properties yield a null
			// definition is dropped, so the job can hold fewer tasks than the contract sent.
			return new Implementation.Job((job.Tasks ?? new Controller.Task[0]).Select(x => x.FromDataContract()).Where(x => x != null).ToArray());
		}

		public static JobEntryPriority FromDataContract(this JournalEntryPriority priority)
		{
			// The mapping is one to one by name, and ToDataContract below is its inverse, so a
			// value added to either enum needs a case in both switches.
			switch (priority)
			{
				case JournalEntryPriority.Low:
					return JobEntryPriority.Low;
				case JournalEntryPriority.Normal:
					return JobEntryPriority.Normal;
				case JournalEntryPriority.High:
					return JobEntryPriority.High;
				case JournalEntryPriority.Critical:
					return JobEntryPriority.Critical;
				default:
					throw new ArgumentOutOfRangeException("priority");
			}
		}

		public static JournalEntry ToDataContract(
			this IJournalEntry entry)
		{
			// Result and job are only filled when the details are of the persistent type; for any
			// other details, or null details, both stay null in the contract.
			var details = entry.Details as Journal.PersistentJournalEntryDetails;

			byte[] result = null;
			if (details != null && details.Result != null)
			{
				result = details.Result.ToDataContract();
			}

			Controller.Job job = null;
			if (details != null && details.Job != null)
			{
				job = details.Job.ToDataContract(entry.AccessionCode);
			}

			return new JournalEntry
			{
				Id = entry.Id,
				AccessionCode = entry.AccessionCode,
				Priority = JournalEntryPriority.Normal,
				Status = entry.Status,
				ScheduledTime = entry.ScheduledTime,
				Job = job,
				Details = result
			};
		}

		public static Controller.Job ToDataContract(
			this IJob job,
			string accessionCode)
		{
			// The job must be an Implementation.Job, otherwise the cast throws
			// InvalidCastException; each task is stamped with the given accession code.
			return new Controller.Job
			{
				Tasks = ((Implementation.Job)job).Tasks.Select(x => x.ToDataContract(accessionCode)).ToArray()
			};
		}

		public static JournalEntryPriority ToDataContract(
			this JobEntryPriority priority)
		{
			switch (priority)
			{
				case JobEntryPriority.Low:
					return JournalEntryPriority.Low;
				case JobEntryPriority.Normal:
					return JournalEntryPriority.Normal;
				case JobEntryPriority.High:
					return JournalEntryPriority.High;
				case JobEntryPriority.Critical:
					return JournalEntryPriority.Critical;
				default:
					throw new ArgumentOutOfRangeException("priority");
			}
		}

		private static Controller.Task ToDataContract(
			this ITaskDefinition taskDefinition,
			string accessionCode)
		{
			// The task contract carries only the definition's property set, and FromDataContract
			// below rebuilds a definition from that same set through FromProperties.
			var properties = taskDefinition.GetProperties();

			return new Controller.Task(
				taskId: Guid.Empty, // server generated
				accessionCode: accessionCode,
				definition: properties,
				severity: string.Empty);
		}

		private static ITaskDefinition FromDataContract(this Controller.Task task)
		{
			return TaskDefinitionExtensions.FromProperties(task.Definition);
		}

		/// <summary>
		/// Copies details, error code and error data into the contract type returned by the
		/// task-fault branch of Select.
		/// </summary>
		public static Controller.TaskFault ToDataContract(Implementation.TaskFault taskFault)
		{
			return new Controller.TaskFault
			{
				Details = taskFault.Details,
				ErrorCode = taskFault.ErrorCode,
				ErrorData = taskFault.ErrorData
			};
		}
	}
}
