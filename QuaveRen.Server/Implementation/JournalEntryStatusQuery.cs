using QuaveRen.Server.Journal;
using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// A query for <see cref="JournalEntryStatus"/>.
    /// </summary>
    public class JournalEntryStatusQuery : SingleJournalEntryQuery<JournalEntryStatus>
    {
        /// <summary>
        /// The Id goes straight to the base and is not validated.
        /// </summary>
        public JournalEntryStatusQuery(Guid id)
            : base(id)
        {
        }
    }
}
