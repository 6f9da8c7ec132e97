using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Journal
{
    /// <remarks><threadsafety>All members are safe for concurrent access.</threadsafety></remarks>
    public interface ITransactionJournal
    {
        /// <summary>
        /// Raised when a transaction may be available to pick up.
        /// </summary>
        event Action TransactionAvailable;

        /// <summary>Starts a transaction.</summary>
        Transaction StartTransaction();

        /// <summary>Gets running transactions.</summary>
        IEnumerable<Transaction> GetRunningTransactions();
    }
}
