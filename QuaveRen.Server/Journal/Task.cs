using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Represents a task to be performed within an operation.
    /// </summary>
    public abstract class Operation
    {
	    /// <summary>
		/// Raised when the status of the task has changed.
		/// </summary>
	    public event Action<Operation> StatusChanged;

        /// <summary>
        /// Returns transaction object to which the operation belongs to.
        /// </summary>
        public abstract Transaction Transaction { get; }

        /// <summary>
        /// Gets current task identifier.
        /// </summary>
        public abstract Guid TaskId { get; }
        
        /// <summary>
        /// Get the current status of the operation.
        /// </summary>
        public abstract OperationStatus Status { get; }
        
        /// <summary>
        /// Raises <see cref="StatusChanged"/> event.
        /// </summary>
        protected void RaiseStatusChaged()
        {
            // The delegate is copied to a local first. A handler removed on another thread between
            // the check and the call then cannot cause a NullReferenceException.
            var statusChanged = StatusChanged;
            if (statusChanged != null)
            {
                // Handlers run synchronously on the raising thread. An exception from one handler
                // reaches the caller and skips the handlers after it.
                statusChanged(this);
            }
        }

    }

    /// <summary>
    /// Represents a transaction that executes an operation.
    /// </summary>
	public abstract class Transaction
	{
		/// <summary>
		/// Raised when the status of the transaction has changed.
		/// </summary>
		public event Action<Transaction> StatusChanged;
		
        /// <summary>
        /// Raised to indicate that some operations constituting the transaction are available to further execution
        /// such as initial operation is finished and has been commited etc.
        /// </summary>
        public event Action<Transaction> OperationAvailable;

        /// <summary>
        /// Returns the status of the transaction.
        /// </summary>
		public abstract TransactionStatus Status { get; }

        /// <summary>
        /// Starts new operation.
        /// </summary>
        public abstract Operation StartOperation();

        /// <summary>
        /// Returns all running operations.
        /// </summary>
        public abstract IEnumerable<Operation> GetRunningOperations();

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public abstract void Commit();

        /// <summary>
        /// Aborts the transaction.
        /// </summary>
        public abstract void Abort();

        /// <summary>
        /// Raises <see cref="OperationAvailable"/> event.
        /// </summary>
        protected void RaiseOperationAvailable()
        {
            // The local copy guards against concurrent unsubscription between the null check and
            // the invocation.
            var operationAvailable = OperationAvailable;
            if (operationAvailable != null)
            {
                operationAvailable(this);
            }
        }
        
        /// <summary>
        /// Raises <see cref="StatusChanged"/> event.
        /// </summary>
        protected void RaiseStatusChaged()
        {
            // The pattern is the same as in RaiseOperationAvailable. Handlers run synchronously,
            // and a throwing handler stops the remaining ones.
            var statusChanged = StatusChanged;
            if (statusChanged != null)
            {
                statusChanged(this);
            }
        }
	}
}
