/*
 * Presents one job record from a data source as a transaction whose operations are that job's task
 * records. The constructor subscribes to updates of the job and to inserts and deletes of tasks
 * belonging to it, then loads the tasks already stored. The handlers keep the cached job and the
 * operation list current. StartOperation, Commit and Abort check operation statuses under a lock
 * on that list and write status changes back to the source. Clear or Dispose detaches the
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Journal;
using JobEntryPriority = QuaveRen.Server.Controller.Data.JobEntryPriority;

namespace QuaveRen.Server.Controller.Journal
{
  internal class JobEntryTransaction : Transaction, IDisposable
  {
    private readonly IDataSource _source;
    /// <summary>
    /// Guarded by lock on itself in every method that reads or changes it; holds at most one
    /// operation per task id.
    /// </summary>
    private readonly List<TaskEntryOperation> _operations;
    /// <summary>
    /// Replaced by each job update from the source, so the properties below reflect the latest
    /// stored record.
    /// </summary>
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
      // Subscribing before Initialize runs its query means a task inserted in between still
      // arrives through the insert handler.
      _source.AddEventHandler<JobEntry>((x, y) => x == DataSourceOperation.Update && y.Id == _entry.Id, OnSourceChanged);
      _source.AddEventHandler<TaskEntry>((x, y) => x == DataSourceOperation.Insert && y.JobEntry != null && y.JobEntry.Id == _entry.Id, OnTaskEntryInserted);
      _source.AddEventHandler<TaskEntry>((x, y) => x == DataSourceOperation.Delete && y.JobEntry != null && y.JobEntry.Id == _entry.Id, OnTaskEntryDeleted);
      Initialize();
    }

    public void Dispose()
    {
      Clear();
    }

    public void Clear()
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
      // Convert throws for any job status it does not list, so reading Status can throw.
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
        // Takes the first scheduled operation in list order and marks its task record Executing in
        // the source; returns null when nothing is scheduled.
        var operation = _operations.FirstOrDefault(x => x.Status == OperationStatus.Scheduled);
        if (operation == null)
          return null;
        _source.Update<TaskEntry>(x => x.Id == operation.TaskId,
          x => x.Status = TaskEntryStatus.Executing);
        return operation;
      }
    }

    public override IEnumerable<Operation> GetRunningOperations()
    {
      lock (_operations)
      {
        // Anything not scheduled, committed, aborted or completed counts as running; ToArray
        // returns a snapshot that stays valid after the lock is released.
        return _operations.Where(x => x.Status != OperationStatus.Scheduled &&
          x.Status != OperationStatus.Committed && x.Status != OperationStatus.Aborted &&
          x.Status != OperationStatus.Completed).ToArray();
      }
    }

    public override void Commit()
    {
      lock (_operations)
      {
        // All is true for an empty list, so a job with no tasks commits at once.
        if (!_operations.All(x => x.Status == OperationStatus.Completed))
          throw new InvalidOperationException("There are currently running operations.");
      }
      _source.Update<JobEntry>(x => x.Id == _entry.Id,
        x => x.JobEntryStatus = (byte) JobEntryStatus.Committed);
    }

    public override void Abort()
    {
      // Stays AbortedCancelled unless an operation aborted; one completed and one aborted gives
      // AbortedFailed, while all committed gives AbortedCancelled.
      var status = (byte) JobEntryStatus.AbortedCancelled;
      lock (_operations)
      {
        // Throws while any operation is still scheduled or running.
        if (!_operations.All(x => x.Status == OperationStatus.Completed ||
          x.Status == OperationStatus.Committed || x.Status == OperationStatus.Aborted))
          throw new InvalidOperationException("There are currently running operations.");
        if (_operations.Any(x => x.Status == OperationStatus.Aborted))
          status = (byte) JobEntryStatus.AbortedFailed;
      }
      _source.Update<JobEntry>(x => x.Id == _entry.Id,
        x => x.JobEntryStatus = status);
    }

    private void OnSourceChanged(DataSourceOperation operation, JobEntry entry)
    {
      // Comparing mapped statuses means Started to Executing raises no event, since both map to
      // Started.
      var oldStatus = Convert(_entry.Status);
      _entry = entry;
      if (oldStatus != Convert(_entry.Status))
        RaiseStatusChaged();
      // Any other job status is final here: every operation is cleared and this transaction stops
      // listening.
      if (entry.Status != JobEntryStatus.Queued &&
        entry.Status != JobEntryStatus.Started &&
        entry.Status != JobEntryStatus.Executing)
      {
        lock (_operations)
        {
          foreach (var op in _operations) op.Clear();
        }
        Clear();
      }
    }

    private void OnTaskEntryInserted(DataSourceOperation sourceOperation, TaskEntry entry)
    {
      lock (_operations)
      {
        if (_operations.Any(x => x.TaskId == entry.Id))
          return;
        var operation = new TaskEntryOperation(this, _source, entry);
        _operations.Add(operation);
      }
      // Raised outside the lock so listeners can call StartOperation without blocking on it.
      RaiseOperationAvailable();
    }

    private void OnTaskEntryDeleted(DataSourceOperation sourceOperation, TaskEntry entry)
    {
      lock (_operations)
      {
        var operation = _operations.FirstOrDefault(x => x.TaskId == entry.Id);
        if (operation == null)
          return;
        _operations.Remove(operation);
        // Removed from the list before disposal, so later lookups by this task id find nothing.
        operation.Dispose();
      }
    }

    private void Initialize()
    {
      // The query runs outside the lock, so handlers may add operations while it runs.
      var taskEntries = _source.Query<TaskEntry, TaskEntry[]>(entries =>
        entries.Where(x => x.JobEntry.Id == _entry.Id).ToArray());
      lock (_operations)
      {
        // Tasks the insert handler may have added since the query are skipped, so each task id has
        // at most one operation.
        foreach (var entry in taskEntries)
        {
          if (_operations.Any(x => x.TaskId == entry.Id))
            continue;
          var operation = new TaskEntryOperation(this, _source, entry);
          _operations.Add(operation);
        }
      }
    }

    private static TransactionStatus Convert(JobEntryStatus status)
    {
      switch (status)
      {
        case JobEntryStatus.Queued:
          return TransactionStatus.Active;
        case JobEntryStatus.Started:
          return TransactionStatus.Started;
        case JobEntryStatus.Executing:
          return TransactionStatus.Started;
        case JobEntryStatus.Cancelled:
          return TransactionStatus.Removed;
        case JobEntryStatus.Overriden:
          return TransactionStatus.Removed;
        case JobEntryStatus.Committed:
          return TransactionStatus.Committed;
        case JobEntryStatus.AbortedCancelled:
          return TransactionStatus.Aborted;
        case JobEntryStatus.AbortedFailed:
          return TransactionStatus.Aborted;
        default:
          throw new ArgumentOutOfRangeException("status");
      }
    }
  }
}
