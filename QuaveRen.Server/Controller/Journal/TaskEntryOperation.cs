/*
 * Presents one task entry from the data source as an Operation, so its status can be read and
 * watched. The constructor subscribes to updates of the entry with the same Id; each update
 * replaces the cached entry and raises a status change only when the mapped OperationStatus
 * differs. Dispose or Clear removes that subscription; until one is called, the data source keeps
 * calling this object.
 */
using System;

using QuaveRen.Server.Journal;
using QuaveRen.Server.Controller.Data;

namespace QuaveRen.Server.Controller.Journal
{
    internal class TaskEntryOperation : Operation, IDisposable
    {
        private readonly Transaction _transaction;
        private readonly IDataSource _source;

        private TaskEntry _entry;

        public TaskEntryOperation(Transaction transaction, IDataSource source, TaskEntry entry)
        {
            if (transaction == null)
                throw new ArgumentNullException("transaction");

            if (source == null)
                throw new ArgumentNullException("source");

            if (entry == null)
                throw new ArgumentNullException("entry");

            _transaction = transaction;
            _source = source;
            _entry = entry;

            // The filter compares against the Id of the entry passed in, so updates to other task
            // entries never reach OnSourceChanged.
            _source.AddEventHandler<TaskEntry>(
                (x, y) => x == DataSourceOperation.Update && y.Id == entry.Id,
                OnSourceChanged);
        }

        public void Dispose()
        {
            Clear();
        }

        public void Clear()
        {
            _source.RemoveEventHandler<TaskEntry>(OnSourceChanged);
        }

        public override Transaction Transaction { get { return _transaction; } }
        public override Guid TaskId { get { return _entry.Id; } }
        public override OperationStatus Status { get { return Convert(_entry.Status); } }

        /// <summary>
        /// Because several entry statuses share one operation status, Executing to Reexecuting
        /// raises nothing (both Running), while Executing to Accepted raises a change (Running to
        /// Completed).
        /// </summary>
        private void OnSourceChanged(DataSourceOperation operation, TaskEntry entry)
        {
            var original = Convert(_entry.Status);
            _entry = entry;

            if (original != Convert(_entry.Status))
                RaiseStatusChaged();
        }

        /// <summary>
        /// Many-to-one mapping; any TaskEntryStatus value without a case throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static OperationStatus Convert(TaskEntryStatus status)
        {
            switch (status)
            {
                case TaskEntryStatus.Pending:   return OperationStatus.Scheduled;
                case TaskEntryStatus.Executing: return OperationStatus.Running;
                case TaskEntryStatus.Reexecuting: return OperationStatus.Running;
                case TaskEntryStatus.Accepted:  return OperationStatus.Completed;
                case TaskEntryStatus.Reaccepted: return OperationStatus.Completed;
                case TaskEntryStatus.Aborted:   return OperationStatus.Error;
                case TaskEntryStatus.Accomplished: return OperationStatus.Finished;
                case TaskEntryStatus.Cancelled: return OperationStatus.Cancelled;
                case TaskEntryStatus.FailedOnFirstAttempt:
                case TaskEntryStatus.Failed:    return OperationStatus.Failed;

                default:
                    throw new ArgumentOutOfRangeException("status");
            }
        }
    }
}
