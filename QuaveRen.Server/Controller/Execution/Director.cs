/*
 * Drives journal transactions: it takes every transaction the journal will start, starts each
 * one's operations, and hands pending or running operations to the facility by task id, cancelling
 * those whose stop was requested. It listens to journal, transaction and operation events so that
 * later arrivals and status changes go through the same path. When an operation ends it tries to
 * finish its transaction, committing or aborting once no operations are still running.
 */
using System;
using System.Linq;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Controller.Execution
{
    internal class Director
    {
        private readonly ITransactionJournal _transactionJournal;
        private readonly ITeslaNbFacility _teslaNbFacility;

        public Director(ITransactionJournal transactionJournal, ITeslaNbFacility teslaNbFacility)
        {
            if (transactionJournal == null)
            {
                throw new ArgumentNullException("transactionJournal");
            }

            if (teslaNbFacility == null)
            {
                throw new ArgumentNullException("teslaNbFacility");
            }

            _transactionJournal = transactionJournal;
            _teslaNbFacility = teslaNbFacility;

            // Subscribed before the first drain so a transaction that becomes available during or
            // after it still triggers another drain.
            _transactionJournal.TransactionAvailable += OnTransactionAvailable;

            // Drains any transactions already waiting at construction.
            Initialize();
        }

        private void Initialize()
        {
            OnTransactionAvailable();
        }

        private void OnTransactionAvailable()
        {
            // StartTransaction is called until it returns null, so each call drains all
            // transactions currently available.
            var transaction = _transactionJournal.StartTransaction();

            while (transaction != null)
            {
                // Handlers are attached before Enqueue so operations or status changes raised
                // while the transaction is being processed are not missed.
                transaction.OperationAvailable += OnTransactionOperationAvailable;
                transaction.StatusChanged += OnTransactionStatusChanged;

                Enqueue(transaction);

                transaction = _transactionJournal.StartTransaction();
            }
        }

        private void OnTransactionOperationAvailable(Transaction transaction)
        {
            Enqueue(transaction);
        }

        private void Enqueue(Transaction transaction)
        {
            // StartOperation is repeated until it returns null; each operation returned is routed
            // by its current status.
            for (var operation = transaction.StartOperation(); operation != null; operation = transaction.StartOperation())
            {
                ProcessOperation(operation);
            }
        }

        private static void CompleteTransaction(Transaction transaction)
        {
            // Any running operation keeps the transaction open, so only the last operation to end
            // reaches the switch below.
            if (transaction.GetRunningOperations().Count() > 0)
            {
                return;
            }

            switch (transaction.Status)
            {
                case TransactionStatus.Pending:
                case TransactionStatus.Running:
                    // No operation is running and no stop was requested, so the transaction
                    // commits.
                    transaction.Commit();
                    break;

                case TransactionStatus.StopRequested:
                    // A stop was requested and nothing is still running, so the transaction is
                    // aborted.
                    transaction.Abort();
                    break;

                case TransactionStatus.Aborted:
                case TransactionStatus.Compensated:
                    break;

                default:
                    // Unknown statuses throw rather than leaving the transaction unresolved.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static void OnTransactionStatusChanged(Transaction transaction)
        {
            switch (transaction.Status)
            {
                case TransactionStatus.Pending:
                case TransactionStatus.Running:
                case TransactionStatus.StopRequested:
                    break;

                case TransactionStatus.Aborted:
                case TransactionStatus.Compensated:
                    // Terminal statuses detach this handler; it does nothing for any other status.
                    transaction.StatusChanged -= OnTransactionStatusChanged;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void OnOperationStatusChanged(Operation operation)
        {
            switch (operation.Status)
            {
                case OperationStatus.StopRequested:
                    // A stop request arriving after delegation is forwarded to the facility as a
                    // cancel for the same task id.
                    _teslaNbFacility.Cancel(operation.TaskId);
                    break;

                case OperationStatus.Aborted:
                case OperationStatus.Compensated:
                case OperationStatus.Completed:
                    CompleteTransaction(operation.Transaction);
                    // Detached after completion so a finished operation holds no reference back to
                    // the Director.
                    operation.StatusChanged -= OnOperationStatusChanged;
                    break;

                case OperationStatus.Pending:
                case OperationStatus.Running:
                case OperationStatus.Stopped:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ProcessOperation(Operation operation)
        {
            switch (operation.Status)
            {
                case OperationStatus.Pending:
                case OperationStatus.Running:
                    // Pending and Running both go to the facility; the status handler is attached
                    // first so a change reported right away is still seen.
                    DelegateOperation(operation);
                    break;

                case OperationStatus.StopRequested:
                    CancelOperation(operation);
                    break;

                case OperationStatus.Aborted:
                case OperationStatus.Compensated:
                case OperationStatus.Completed:
                    CompleteTransaction(operation.Transaction);
                    // Removing a handler that was never added does nothing, so this also works for
                    // operations that were never delegated.
                    operation.StatusChanged -= OnOperationStatusChanged;
                    break;

                case OperationStatus.Stopped:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void DelegateOperation(Operation operation)
        {
            operation.StatusChanged += OnOperationStatusChanged;
            _teslaNbFacility.Enqueue(operation.TaskId);
        }

        private void CancelOperation(Operation operation)
        {
            operation.StatusChanged += OnOperationStatusChanged;
            _teslaNbFacility.Cancel(operation.TaskId);
        }
    }
}
