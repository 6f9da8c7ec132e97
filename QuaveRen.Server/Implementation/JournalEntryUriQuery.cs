using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// A query for the URI of a journal entry.
    /// </summary>
    public class JournalEntryUriQuery : SingleJournalEntryQuery<string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntryUriQuery"/> class.
        /// </summary>
        /// <param name="id">A Journal entry ID.</param>
        public JournalEntryUriQuery(Guid id)
            : base(id)
        {
        }
    }
}
