/*
 * Keeps an in-memory list of transactions, one per unfinished job entry, and hands the next due
 * one to callers. The list is filled from the data source at construction. Insert and delete
 * handlers on job entries then keep it in step, and each transaction's own status changes remove
 * it once it is Closed or Failed. StartTransaction picks the earliest due Waiting transaction and
 * marks its job entry Started. TransactionAvailable tells listeners when an insert leaves a due
 * Waiting transaction, and all reads and changes of the list go through one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Journal
{
    internal class TransactionJournal : ITransactionJournal
    {
        private readonly IDataSource _source;
        /// <summary>
        /// Guards _transactions; after construction every read or change of the list happens while
        /// holding this lock.
        /// </summary>
        private readonly object _syncRoot;
        private readonly List<JobEntryTransaction> _transactions;

        public TransactionJournal(IDataSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            _source = source;
            _syncRoot = new object();
            _transactions = new List<JobEntryTransaction>();
            // The handlers are registered before Initialize loads existing entries, so an entry
            // inserted in between can reach both paths; each path skips ids already in the list.
            _source.AddEventHandler<JobEntry>(
                (x, y) => x == DataSourceOperation.Insert, 
                OnJobEntryInserted);
            _source.AddEventHandler<JobEntry>(
                (x, y) => x == DataSourceOperation.Delete,
                OnJobEntryDeleted);
            Initialize();
        }

        public event Action TransactionAvailable;

        public Transaction StartTransaction()
        {
            lock (_syncRoot)
            {
                // Due means Waiting with ScheduledTime at or before now. The earliest
                // ScheduledTime wins, and for equal times the lower Priority value comes first, so
                // of two entries scheduled at the same moment with priorities 2 and 1, the one
                // with 1 is returned.
                JobEntryTransaction transaction = _transactions.OrderBy(x => x.ScheduledTime)
                    .ThenBy(x => x.Priority).FirstOrDefault(x => x.Status == TransactionStatus.Waiting && x.ScheduledTime <= DateTime.Now);
                if (transaction == null)
                {
                    return null;
                }
                // The update runs inside the lock, so it completes before another caller can
                // search the list.
                _source.Update<JobEntry>(x => x.Id == transaction.Id, 
                    x => x.Status = JobEntryStatus.Started);
                return transaction;
            }
        }

        public IEnumerable<Transaction> GetRunningTransactions()
        {
            lock (_syncRoot)
            {
                // ToArray copies the matches while the lock is held, so callers enumerate a
                // snapshot rather than the live list.
                return (from x in _transactions where x.Status == TransactionStatus.Started || x.Status == TransactionStatus.Closing select x).ToArray();
            }
        }

        private void OnJobEntryInserted(DataSourceOperation operation, JobEntry entry)
        {
            JobEntryTransaction transaction;
            lock (_syncRoot)
            {
                // An id that is already tracked, for example one loaded by Initialize, is ignored
                // and raises no event.
                if (_transactions.Any(x => x.Id == entry.Id))
                {
                    return;
                }
                transaction = new JobEntryTransaction(_source, entry);
                _transactions.Add(transaction);
                transaction.StatusChanged += OnTransactionStatusChanged;
            }
            // Raise TransactionAvailable event outside of the lock.
            RaiseTransactionAvailable();
        }

        private void OnJobEntryDeleted(DataSourceOperation operation, JobEntry entry)
        {
            lock (_syncRoot)
            {
                JobEntryTransaction transaction = _transactions.FirstOrDefault(x => x.Id == entry.Id);
                if (transaction == null)
                {
                    return;
                }
                transaction.StatusChanged -= OnTransactionStatusChanged;
                _transactions.Remove(transaction);
                // Unsubscribing, removing and disposing happen together under the lock, which
                // matches the Closed or Failed path in OnTransactionStatusChanged.
                transaction.Dispose();
            }
        }

        /// <summary>
        /// Called by a transaction whenever its status changes. Only Closed and Failed drop it from
        /// the list, the other known statuses leave it in place, and an unknown value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void OnTransactionStatusChanged(Transaction transaction)
        {
            switch (transaction.Status)
            {
                case TransactionStatus.Closed:
                case TransactionStatus.Failed:
                    lock (_syncRoot)
                    {
                        transaction.StatusChanged -= OnTransactionStatusChanged;
                        _transactions.Remove((JobEntryTransaction)transaction);
                        ((JobEntryTransaction)transaction).Dispose();
                    }
                    break;    
                case TransactionStatus.Waiting:
                case TransactionStatus.Started:
                case TransactionStatus.Closing:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void RaiseTransactionAvailable()
        {
            lock (_syncRoot)
            {
                // No need to raise the event if there are no available transactions.
                if (!_transactions.Any(x => x.Status == TransactionStatus.Waiting && x.ScheduledTime <= DateTime.Now))
                {
                    return;
                }
            }
            // The event is invoked after the lock is released, so handlers run without the
            // journal's lock held.
            if (TransactionAvailable != null)
            {
                TransactionAvailable();
            }
        }

        /// <summary>
        /// Loads at construction the job entries that are not Closed, Failed or Suspended; this
        /// path raises no TransactionAvailable event.
        /// </summary>
        private void Initialize()
        {
            // Check whether history has some jobs to execute.
            JobEntry[] entries = _source.Query<JobEntry, JobEntry[]>(entryRecords => entryRecords.Where(x =>
                x.JobEntryStatus != JobEntryStatus.Closed && x.JobEntryStatus != JobEntryStatus.Failed &&
                    x.JobEntryStatus != JobEntryStatus.Suspended).ToArray());
            // The query runs outside the lock; entries already tracked are then skipped inside the
            // lock before the list is filled.
            if (entries.Length == 0)
            {
                return;
            }
            lock (_syncRoot)
            {
                entries = entries.Where(x => !_transactions.Any(y => y.Id == x.Id)).ToArray();
                if (entries.Length == 0)
                {
                    return;
                }
                // Select is lazy, so each transaction is created and subscribed only when AddRange
                // enumerates it, which happens once and inside the lock.
                IEnumerable<JobEntryTransaction> transactions = entries.Select(x =>
                    {
                        JobEntryTransaction transaction = new JobEntryTransaction(_source, x);
                        transaction.StatusChanged += OnTransactionStatusChanged;
                        return transaction;
                    });
                _transactions.AddRange(transactions);
            }
        }
    }
}
