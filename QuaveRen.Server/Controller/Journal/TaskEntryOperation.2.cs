/*
 * Adapts a stored task record to the Operation abstraction. It keeps the latest copy of the record
 * and reports status changes as the data source updates it. The constructor subscribes to update
 * events for this task's id, and Dispose removes that subscription. Each update replaces the held
 * record, and a status change is raised only when the mapped status differs.
 */
using System;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Utility;

namespace QuaveRen.Server.Controller.Journal
{
    internal class TaskEntryOperation : Operation, IDisposable
    {
        #region Fields

        private readonly Transaction _transaction;
        private readonly IDataSource _source;
        /// <summary>
        /// Not readonly because every update event replaces it with the newer record.
        /// </summary>
        private TaskEntry _entry;

        #endregion

        public TaskEntryOperation(Transaction transaction, IDataSource source, TaskEntry entry)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            _transaction = transaction;
            _source = source;
            _entry = entry;

            // The filter uses the id captured from the constructor argument, so only updates to
            // this task reach the handler. The handler stays registered until Dispose is called.
            _source.AddEventHandler<TaskEntry>((x, y) => (x == DataSourceOperation.Update && y.Id == entry.Id), OnSourceChanged);
        }

        public void Dispose()
        {
            _source.RemoveEventHandler<TaskEntry>(OnSourceChanged);
        }

        #region Properties

        public override Transaction Transaction
        {
            get { return _transaction; }
        }

        public override Guid TaskId
        {
            get
            {
                return _entry.Id;
            }
        }

        /// <summary>
        /// Reads the current record, so the value reflects the most recent update received.
        /// </summary>
        public override OperationStatus Status
        {
            get
            {
                return Convert(_entry.Status);
            }
        }

        #endregion

        #region Implementation

        private void OnSourceChanged(DataSourceOperation operation, TaskEntry entry)
        {
            // The old status has to be taken before _entry is replaced, or the comparison would
            // always see equal values.
            OperationStatus status = Convert(_entry.Status);
            _entry = entry;

            // Updates that change other fields, such as Assignee or Details, refresh the record
            // without raising the event.
            if (status != Convert(_entry.Status))
            {
                RaiseStatusChaged();
            }
        }

        /// <summary>
        /// Maps each task status to the operation status of the same name. Any value outside these
        /// ten throws ArgumentOutOfRangeException.
        /// </summary>
        private static OperationStatus Convert(TaskEntryStatus status)
        {
            switch (status)
            {
                case TaskEntryStatus.Pending:
                return OperationStatus.Pending;

                case TaskEntryStatus.Executing:
                return OperationStatus.Executing;

                case TaskEntryStatus.Reexecuting:
                return OperationStatus.Reexecuting;

                case TaskEntryStatus.Accepted:
                return OperationStatus.Accepted;

                case TaskEntryStatus.Reaccepted:
                return OperationStatus.Reaccepted;

                case TaskEntryStatus.Aborted:
                return OperationStatus.Aborted;

                case TaskEntryStatus.Accomplished:
                return OperationStatus.Accomplished;

                case TaskEntryStatus.Cancelled:
                return OperationStatus.Cancelled;

                case TaskEntryStatus.FailedOnFirstAttempt:
                return OperationStatus.FailedOnFirstAttempt;

                case TaskEntryStatus.Failed:
                return OperationStatus.Failed;

                default:
                throw new ArgumentOutOfRangeException("status");
            }
        }

        #endregion
    }
}
