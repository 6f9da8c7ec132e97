/*
 * Dispatches the operations of journal transactions to agents through one FIFO queue of
 * operations. The constructor hooks agent-manager and journal events, then Initialize reloads
 * running transactions: it queues operations in active statuses and watches the rest for status
 * changes. Each event handler pulls newly started operations into the queue with Enqueue and then
 * calls Execute. Execute drains the queue through Dequeue, which delegates, cancels or completes
 * each operation according to its status. The queue object is also the lock for the _executing and
 * _executePending flags, so only one thread drains at a time and later calls just ask it for
 * another pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Execution
{
    internal class Director
    {
        /// <summary>
        /// Both dependencies are required, and the handlers are attached before Initialize runs, so
        /// events raised during recovery are handled too.
        /// </summary>
        public Director(IAgentManager agentManager, ITransactionJournal transactionJournal)
        {
            if (agentManager == null)
                throw new ArgumentNullException("agentManager");
            if (transactionJournal == null)
                throw new ArgumentNullException("transactionJournal");

            _agentManager = agentManager;
            _transactionJournal = transactionJournal;
            _agentManager.AgentAvailable += OnAgentAvailable;
            _agentManager.AgentRestartTimeout += OnAgentRestartTimeout;
            _transactionJournal.TransactionAvailable += OnTransactionAvailable;
            _executeQueue = new LinkedList<Operation>();
            Initialize();
        }

        private readonly IAgentManager _agentManager;
        private readonly ITransactionJournal _transactionJournal;
        /// <summary>
        /// Operations waiting for dispatch, in order; this object is also the monitor that guards
        /// itself and both flags below.
        /// </summary>
        private readonly LinkedList<Operation> _executeQueue;
        /// <summary>
        /// True while one thread is draining the queue inside Execute.
        /// </summary>
        private bool _executing;
        /// <summary>
        /// Set when Execute is called during a drain, asking the draining thread to make one more
        /// pass.
        /// </summary>
        private bool _executePending;

        private void Initialize()
        {
            foreach (var transaction in _transactionJournal.GetRunningTransactions())
            {
                transaction.OperationAvailable += OnTransactionOperationAvailable;
                transaction.StatusChanged += OnTransactionStatusChanged;

                foreach (var operation in transaction.GetRunningOperations())
                {
                    // Operations outside the four active statuses are not queued but stay watched,
                    // so a later change to Restarting or CancelPending still reaches
                    // OnOperationStatusChanged.
                    if (operation.Status != OperationStatus.InQueue && operation.Status != OperationStatus.Delegating && operation.Status != OperationStatus.Running && operation.Status != OperationStatus.Restarting)
                    {
                        operation.StatusChanged += OnOperationStatusChanged;
                        continue;
                    }

                    lock (_executeQueue)
                    {
                        _executeQueue.AddLast(operation);
                    }
                }

                // Enqueue then adds whatever the transaction can newly start, skipping any TaskId
                // already queued above.
                Enqueue(transaction);
            }

            // Everything gathered during recovery is dispatched in one drain.
            Execute();
        }

        /// <summary>
        /// Starts every transaction the journal can start right now; a null from StartTransaction
        /// ends the loop, and a single Execute follows.
        /// </summary>
        private void OnTransactionAvailable()
        {
            var transaction = _transactionJournal.StartTransaction();

            while (transaction != null)
            {
                transaction.OperationAvailable += OnTransactionOperationAvailable;
                transaction.StatusChanged += OnTransactionStatusChanged;

                Enqueue(transaction);
                transaction = _transactionJournal.StartTransaction();
            }

            Execute();
        }

        private void OnTransactionOperationAvailable(Transaction transaction)
        {
            Enqueue(transaction);
            Execute();
        }

        /// <summary>
        /// Takes operations until StartOperation returns null, holding the lock for the whole
        /// batch; an operation whose TaskId is already queued is skipped, so repeated events for
        /// one transaction do not queue it twice.
        /// </summary>
        private void Enqueue(Transaction transaction)
        {
            lock (_executeQueue)
            {
                var operation = transaction.StartOperation();
                while (operation != null)
                {
                    var task = operation;
                    if (!_executeQueue.Any(x => x.TaskId == task.TaskId))
                        _executeQueue.AddLast(operation);

                    operation = transaction.StartOperation();
                }
            }
        }

        /// <summary>
        /// A freed agent may accept an operation that Delegate refused earlier, so the queue is
        /// drained again.
        /// </summary>
        private void OnAgentAvailable()
        {
            Execute();
        }

        private void OnAgentRestartTimeout()
        {
            Execute();
        }

        /// <summary>
        /// Example: thread A is draining when thread B calls Execute; B only sets _executePending
        /// and returns. When A's Dequeue loop ends, it sees the flag, clears it and drains again,
        /// so B's operations are not left waiting. A pass that ends with no new request clears
        /// _executing.
        /// </summary>
        private void Execute()
        {
            lock (_executeQueue)
            {
                if (_executing)
                {
                    _executePending = true;
                    return;
                }
                _executing = true;
            }

            while (true)
            {
                while (Dequeue()) ;

                lock (_executeQueue)
                {
                    if (!_executePending)
                    {
                        _executing = false;
                        return;
                    }
                    _executePending = false;
                }
            }
        }

        /// <summary>
        /// Removes the head under the lock but acts on it outside the lock, so agent-manager calls
        /// run without holding the queue.
        /// </summary>
        private bool Dequeue()
        {
            // Quick exit before locking; the count is checked again inside the lock.
            if (_executeQueue.Count <= 0)
                return false;

            Operation operation;

            lock (_executeQueue)
            {
                if (_executeQueue.Count <= 0)
                    return false;

                operation = _executeQueue.First.Value;
                // Subscribed before acting, so status changes raised while the operation is
                // handled reach OnOperationStatusChanged; branches that are done with the
                // operation unsubscribe again.
                operation.StatusChanged += OnOperationStatusChanged;
                _executeQueue.RemoveFirst();
            }

            try
            {
                switch (operation.Status)
                {
                    case OperationStatus.CancelPending:
                        _agentManager.Cancel(operation.TaskId);
                        return true;

                    // Finished operations need no further action here.
                    case OperationStatus.Succeed:
                    case OperationStatus.Failed:
                        operation.StatusChanged -= OnOperationStatusChanged;
                        return true;

                    // The transaction is committed or aborted only once it has no running
                    // operations left.
                    case OperationStatus.Canceled:
                    case OperationStatus.Cancelling:
                    case OperationStatus.AbortPending:
                        CompleteTransaction(operation.Transaction);
                        operation.StatusChanged -= OnOperationStatusChanged;
                        return true;
                    default:
                        throw new ArgumentOutOfRangeException();

                    // Active statuses, Restarting included, are handed to an agent by TaskId. If
                    // Delegate refuses, the operation goes back to the front to keep its place,
                    // and false ends this pass until an agent event calls Execute again.
                    case OperationStatus.InQueue:
                    case OperationStatus.Delegating:
                    case OperationStatus.Running:
                    case OperationStatus.Restarting:
                        if (!_agentManager.Delegate(operation.TaskId))
                        {
                            lock (_executeQueue)
                            {
                                _executeQueue.AddFirst(operation);
                            }

                            operation.StatusChanged -= OnOperationStatusChanged;
                            return false;
                        }

                        return true;
                }
            }
            catch (Exception ex)
            {
                // On any exception the operation returns to the front and the error is traced;
                // returning false ends the pass.
                lock (_executeQueue)
                {
                    _executeQueue.AddFirst(operation);
                }

                operation.StatusChanged -= OnOperationStatusChanged;

                DiagContext.Controller.TraceError("Error occured:{0}{1}", Environment.NewLine, ex);

                return false;
            }
        }

        /// <summary>
        /// Does nothing while the transaction still has running operations; otherwise Running and
        /// CommitPending commit, AbortPending aborts, and finished transactions are left as they
        /// are.
        /// </summary>
        private static void CompleteTransaction(Transaction transaction)
        {
            if (transaction.GetRunningOperations().Count() > 0)
                return;

            switch (transaction.Status)
            {
                case TransactionStatus.Running:
                case TransactionStatus.CommitPending:
                    transaction.Commit();
                    break;

                case TransactionStatus.AbortPending:
                    transaction.Abort();
                    break;

                default:
                    throw new ArgumentOutOfRangeException();

                case TransactionStatus.Succeed:
                case TransactionStatus.Aborted:
                    break; // ignore
            }
        }

        /// <summary>
        /// The handler detaches itself once the transaction reaches Succeed or Aborted; other known
        /// statuses need nothing, and unknown ones throw.
        /// </summary>
        private static void OnTransactionStatusChanged(Transaction transaction)
        {
            switch (transaction.Status)
            {
                default:
                    throw new ArgumentOutOfRangeException();

                case TransactionStatus.Running:
                case TransactionStatus.CommitPending:
                case TransactionStatus.AbortPending:
                    break; // ignore
                case TransactionStatus.Succeed:
                case TransactionStatus.Aborted:
                    transaction.StatusChanged -= OnTransactionStatusChanged;
                    break;
            }
        }

        private void OnOperationStatusChanged(Operation operation)
        {
            switch (operation.Status)
            {
                // A restarting operation goes back to the front unless it is already queued, and
                // Dequeue is called directly to try dispatching it at once.
                case OperationStatus.Restarting:
                    if (!_executeQueue.Contains(operation))
                    {
                        lock (_executeQueue)
                        {
                            if (!_executeQueue.Contains(operation))
                            {
                                _executeQueue.AddFirst(operation);
                            }
                        }
                    }
                    Dequeue();
                    break;

                // Cancellation is passed to the agent manager by TaskId; the subscription stays so
                // the later Canceled status is seen.
                case OperationStatus.CancelPending:
                    _agentManager.Cancel(operation.TaskId);
                    break;

                case OperationStatus.Canceled:
                case OperationStatus.Cancelling:
                case OperationStatus.AbortPending:
                    CompleteTransaction(operation.Transaction);
                    operation.StatusChanged -= OnOperationStatusChanged;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();

                case OperationStatus.InQueue:
                case OperationStatus.Delegating:
                case OperationStatus.Running:
                case OperationStatus.Succeed:
                case OperationStatus.Failed:
                    break;
            }
        }

    }
}
