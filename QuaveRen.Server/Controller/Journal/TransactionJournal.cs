/*
 * Keeps an in-memory list of transactions that mirrors the unfinished job entries in the data
 * source. The constructor first subscribes to job inserts and deletes, then runs Initialize, which
 * requeues Faulted or Started jobs and loads every entry that is not Accomplished, Aborted or
 * Cancelled. StartTransaction hands out the earliest due scheduled transaction and marks its entry
 * Started. A transaction leaves the list when its entry is deleted or its status becomes terminal.
 * Changes to the list happen under _syncRoot, and TransactionAvailable is raised outside that
 * lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using QuaveRen.Server.Journal;
using QuaveRen.Server.Controller.Data;

namespace QuaveRen.Server.Controller.Journal
{
    internal class TransactionJournal : ITransactionJournal
    {
        private readonly IDataSource _source;
        private readonly object _syncRoot;
        private readonly List<JobEntryTransaction> _transactions;
        private bool _initialized;

        public event Action TransactionAvailable;

        public TransactionJournal(IDataSource source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            _source = source;
            _syncRoot = new object();
            _transactions = new List<JobEntryTransaction>();

            // Handlers are registered before Initialize, so an insert that arrives during loading
            // is skipped by the Id checks in both the insert handler and the load query.
            _source.AddEventHandler<JobEntry>(
                (x, y) => x == DataSourceOperation.Insert,
                OnJobEntryInserted);

            _source.AddEventHandler<JobEntry>(
                (x, y) => x == DataSourceOperation.Delete,
                OnJobEntryDeleted);

            Initialize();
        }

        public Transaction StartTransaction()
        {
            // Transactions are ordered by scheduled time, then by ascending Priority, and only
            // those that are Scheduled and already due are considered; of two due at the same time
            // with priorities 1 and 2, priority 1 is chosen.
            lock (_syncRoot)
            {
                // ReSharper disable ReplaceWithSingleCallToFirstOrDefault
                var transaction = _transactions
                    .OrderBy(x => x.ScheduledTime)
                    .ThenBy(x => x.Priority)
                    .Where(x => x.Status == TransactionStatus.Scheduled && x.ScheduledTime <= DateTime.Now)
                    .FirstOrDefault();
                // ReSharper restore ReplaceWithSingleCallToFirstOrDefault

                if (transaction == null)
                    return null;

                // Only the stored entry is set to Started here; the returned object is the one
                // held in the list.
                _source.Update((JobEntry x) => x.Id == transaction.Id, x => { x.Status = JobEntryStatus.Started; });

                return transaction;
            }
        }

        public IEnumerable<Transaction> GetRunningTransactions()
        {
            lock (_syncRoot)
            {
                // ToArray returns a snapshot, so callers can enumerate it after the lock is
                // released while the list keeps changing.
                return _transactions
                    .Where(x => x.Status == TransactionStatus.Executing || x.Status == TransactionStatus.Completing)
                    .ToArray();
            }
        }

        private void OnJobEntryInserted(DataSourceOperation operation, JobEntry entry)
        {
            lock (_syncRoot)
            {
                if (_transactions.Any(x => x.Id == entry.Id))
                    return;

                var transaction = new JobEntryTransaction(_source, entry);
                _transactions.Add(transaction);
                transaction.StatusChanged += OnTransactionStatusChanged;
            }

            // Raised after the lock is left, and only if some transaction is due, as checked
            // inside RaiseTransactionAvailable.
            RaiseTransactionAvailable();
        }

        private void OnJobEntryDeleted(DataSourceOperation operation, JobEntry entry)
        {
            lock (_syncRoot)
            {
                var transaction = _transactions.FirstOrDefault(x => x.Id == entry.Id);

                // there is nothing to do for us
                if (transaction == null)
                    return;

                // The handler is detached before removal and disposal, so a disposed transaction
                // cannot call back into the journal.
                transaction.StatusChanged -= OnTransactionStatusChanged;
                _transactions.Remove(transaction);
                transaction.Dispose();
            }
        }

        /// <summary>
        /// Completed, cancelled and aborted transactions leave the list. Any status not listed here throws.
        /// </summary>
        private void OnTransactionStatusChanged(Transaction transaction)
        {
            // Only terminal statuses take the lock; the casts hold because the handler is attached
            // only to JobEntryTransaction instances.
            switch (transaction.Status)
            {
                // sleeping
                case TransactionStatus.Scheduled:
                case TransactionStatus.Executing:
                case TransactionStatus.Completing:
                    break;

                case TransactionStatus.Completed:
                case TransactionStatus.Cancelled:
                case TransactionStatus.Aborted:
                    lock (_syncRoot)
                    {
                        transaction.StatusChanged -= OnTransactionStatusChanged;
                        _transactions.Remove((JobEntryTransaction)transaction);
                        ((JobEntryTransaction)transaction).Dispose();
                    }
                    break;

                default: throw new ArgumentOutOfRangeException();
            }
        }

        private void RaiseTransactionAvailable()
        {
            lock (_syncRoot)
            {
                // Returns unless at least one transaction is Scheduled and due, so the event fires
                // only when StartTransaction would find something at that moment.
                if (_transactions.All(x => x.Status != TransactionStatus.Scheduled || x.ScheduledTime > DateTime.Now))
                    return;
            }

            if (TransactionAvailable != null)
                TransactionAvailable();
        }

        private void Initialize()
        {
            // Double-checked flag; it is set only after loading has finished under the lock.
            if (_initialized)
                return;

            lock (_syncRoot)
            {
                if (_initialized)
                    return;

                // Runs before the query, so jobs reset to Queued are then loaded as unfinished
                // transactions.
                DropRunningJobsStatus();

                // ReSharper disable once PossibleMultipleEnumeration. Materialized beforehand
                var items =
                    _source
                        .Query<JobEntry, JobEntry[]>(
                            entries =>
                                entries
                                    .Where(x => x.JobEntryStatus != (byte)JobEntryStatus.Accomplished &&
                                                x.JobEntryStatus != (byte)JobEntryStatus.Aborted &&
                                                x.JobEntryStatus != (byte)JobEntryStatus.Cancelled)
                                    .ToArray())
                        .Where(x => _transactions.All(t => t.Id != x.Id))
                        // ReSharper disable once PossibleMultipleEnumeration. Materialized beforehand
                        .Select(x =>
                        {
                            // Select is lazy, so these transactions are created and subscribed
                            // during AddRange, while the lock is still held.
                            var transaction = new JobEntryTransaction(_source, x);
                            transaction.StatusChanged += OnTransactionStatusChanged;
                            return transaction;
                        });

                _transactions.AddRange(items);
                _initialized = true;
            }
        }

        private void DropRunningJobsStatus()
        {
            // ReSharper disable once PossibleMultipleEnumeration
            var jobEntries =
                _source.Query<JobEntry, JobEntry[]>(
                    entries =>
                            entries
                                .Where(x => x.JobEntryStatus == (byte)JobEntryStatus.Faulted ||
                                            x.JobEntryStatus == (byte)JobEntryStatus.Started)
                                .ToArray());

            // Within one Chain call, each Faulted or Started job returns to Queued and its Aborted
            // or Executing tasks return to Pending.
            _source.Chain(source =>
            {
                foreach (var item in jobEntries)
                {
                    // The Id is copied into a local variable so that each Update lambda uses the
                    // current job's Id.
                    var jobId = item.Id;
                    source.Update((JobEntry x) => x.Id == jobId, x => { x.Status = JobEntryStatus.Queued; });
                    source.Update((TaskEntry x) => x.JobEntry.Id == jobId && (x.TaskEntryStatus == (byte)TaskEntryStatus.Aborted || x.TaskEntryStatus == (byte)TaskEntryStatus.Executing), x => { x.Status = TaskEntryStatus.Pending; });
                }
            });
        }
    }
}
