/*
 * Keeps one job entry and its task entries in sync with a data source and presents them as a
 * transaction whose operations wrap the tasks. The constructor subscribes filtered handlers for
 * job updates and task inserts and deletes, then loads the existing tasks. Dispose must be called
 * to unsubscribe them. The shared operation list is guarded by locking on itself. The handlers
 * fill it, and StartOperation, GetRunningOperations, Commit and Abort read it before writing job
 * or task status back through the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Journal
{
	internal class JobEntryTransaction : Transaction, IDisposable
	{
		private readonly IDataSource _source;
		private readonly List<TaskEntryOperation> _operations;
		private JobEntry _entry;

		public JobEntryTransaction(IDataSource source, JobEntry entry)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (entry == null)
				throw new ArgumentNullException("entry");

			_source = source;
			_operations = new List<TaskEntryOperation>();
			_entry = entry;

			// Handlers are registered before Initialize runs its query, so a task inserted in
			// between still reaches the list. The filters read _entry.Id each time an event
			// arrives.
			_source.AddEventHandler<JobEntry>((x, y) => x == DataSourceOperation.Update && y.Id == _entry.Id, OnSourceChanged);
			_source.AddEventHandler<TaskEntry>((x, y) => x == DataSourceOperation.Insert && y.JobEntry != null && y.JobEntry.Id == _entry.Id, OnTaskEntryInserted);
			_source.AddEventHandler<TaskEntry>((x, y) => x == DataSourceOperation.Delete && y.JobEntry != null && y.JobEntry.Id == _entry.Id, OnTaskEntryDeleted);

			Initialize();
		}

		public void Dispose()
		{
			_source.RemoveEventHandler<JobEntry>(OnSourceChanged);
			_source.RemoveEventHandler<TaskEntry>(OnTaskEntryInserted);
			_source.RemoveEventHandler<TaskEntry>(OnTaskEntryDeleted);
		}

		public Guid Id
		{
			get { return _entry.Id; }
		}

		public override TransactionStatus Status
		{
			get { return Convert(_entry.Status); }
		}

		public JobEntryPriority Priority
		{
			get { return _entry.Priority; }
		}

		public DateTime ScheduledTime
		{
			get { return _entry.ScheduledTime; }
		}

		public override Operation StartOperation()
		{
			lock (_operations)
			{
				// Takes the first operation in insertion order that is not yet started or is
				// paused. It returns null when none is left.
				var operation = _operations.FirstOrDefault(x => x.Status == OperationStatus.None || x.Status == OperationStatus.Paused);
				if (operation == null)
					return null;

				// A task that failed on its first attempt is marked Reexecuting. Any other task is
				// marked Executing.
				_source.Update<TaskEntry>(x => x.Id == operation.TaskId, x => x.Status = x.Status == TaskEntryStatus.FailedOnFirstAttempt ? TaskEntryStatus.Reexecuting : TaskEntryStatus.Executing);
				return operation;
			}
		}

		public override IEnumerable<Operation> GetRunningOperations()
		{
			// Counts as running anything that is neither untouched nor finished, so paused
			// operations are included.
			lock (_operations)
				return _operations.Where(x => x.Status != OperationStatus.None && x.Status != OperationStatus.Cancelled && x.Status != OperationStatus.Failed && x.Status != OperationStatus.Completed).ToArray();
		}

		public override void Commit()
		{
			lock (_operations)
				if (!_operations.All(x => x.Status == OperationStatus.Completed))
					throw new InvalidOperationException("There are currently running operations.");

			_source.Update<JobEntry>(x => x.Id == _entry.Id, x => x.JobEntryStatus = (byte) JobEntryStatus.Committed);
		}

		public override void Abort()
		{
			// Abort defaults to cancelled. It becomes AbortedFailed if any operation failed; for
			// example, one Completed and one Failed gives AbortedFailed.
			var status = (byte) JobEntryStatus.AbortedCancelled;

			lock (_operations)
			{
				// Aborting is allowed only once every operation is Completed, Cancelled or Failed.
				if (!_operations.All(x => x.Status == OperationStatus.Completed || x.Status == OperationStatus.Cancelled || x.Status == OperationStatus.Failed))
					throw new InvalidOperationException("There are currently running operations.");
				if (_operations.Any(x => x.Status == OperationStatus.Failed))
					status = (byte) JobEntryStatus.AbortedFailed;
			}

			_source.Update<JobEntry>(x => x.Id == _entry.Id, x => x.JobEntryStatus = status);
		}

		private void OnSourceChanged(DataSourceOperation operation, JobEntry entry)
		{
			// The old status is captured before the entry is replaced, and an event is raised only
			// if the mapped status changes. Going from Started to Executing maps to Started both
			// times, so it raises nothing.
			var status = Convert(_entry.Status);
			_entry = entry;

			if (status != Convert(_entry.Status))
				RaiseStatusChaged();
		}

		private void OnTaskEntryInserted(DataSourceOperation sourceOperation, TaskEntry entry)
		{
			TaskEntryOperation operation;

			lock (_operations)
			{
				// Skips a task already added by Initialize or by an earlier event.
				// RaiseOperationAvailable is then called outside the lock.
				if (_operations.Any(x => x.TaskId == entry.Id))
					return;

				operation = new TaskEntryOperation(this, _source, entry);
				_operations.Add(operation);
			}

			RaiseOperationAvailable();
		}

		private void OnTaskEntryDeleted(DataSourceOperation sourceOperation, TaskEntry entry)
		{
			TaskEntryOperation operation;

			lock (_operations)
			{
				operation = _operations.FirstOrDefault(x => x.TaskId == entry.Id);
				if (operation == null)
					return;

				// The removed operation is disposed while the lock is still held.
				_operations.Remove(operation);
				operation.Dispose();
			}
		}

		private void Initialize()
		{
			var operations = _source.Query<TaskEntry, TaskEntry[]>(entries => entries.Where(x => x.JobEntry.Id == _entry.Id).ToArray());
			// An insert event may fill the list before the query returns; entries already in the
			// list are skipped instead of adding duplicates.
			lock (_operations)
			{
				foreach (var entry in operations)
				{
					if (_operations.Any(x => x.TaskId == entry.Id))
						continue;

					var operation = new TaskEntryOperation(this, _source, entry);
					_operations.Add(operation);
				}
			}
		}

		/// <summary>
		/// Several stored states collapse into one transaction state. Any value not listed throws.
		/// </summary>
		private static TransactionStatus Convert(JobEntryStatus status)
		{
			switch (status)
			{
				case JobEntryStatus.Queued:
					return TransactionStatus.None;

				case JobEntryStatus.Started:
				case JobEntryStatus.Executing:
					return TransactionStatus.Started;

				case JobEntryStatus.Cancelled:
				case JobEntryStatus.Overriden:
					return TransactionStatus.PendingAbort;

				case JobEntryStatus.Committed:
					return TransactionStatus.Committed;

				case JobEntryStatus.AbortedCancelled:
				case JobEntryStatus.AbortedFailed:
					return TransactionStatus.Aborted;

				default:
					throw new ArgumentOutOfRangeException("status");
			}
		}
	}
}
