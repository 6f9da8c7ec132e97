using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Query to obtain journal entry from history by its id.
    /// Only tasks counted.
    /// </summary>
    public class JournalEntryTaskFaultQuery : SingleJournalEntryQuery<TaskFault>
    {
        /// <summary>
        /// Constructs query.
        /// </summary>
        public JournalEntryTaskFaultQuery(Guid id)
            : base(id)
        {}
    }
}
