using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Query to obtain result from history by its id.
    /// Only tasks counted.
    /// </summary>
    public class JournalEntryResultQuery : SingleJournalEntryQuery<ITaskResult>
    {
        /// <summary>
        /// Constructs query.
        /// </summary>
        public JournalEntryResultQuery(Guid id)
            : base(id)
        {
        }
    }
}
