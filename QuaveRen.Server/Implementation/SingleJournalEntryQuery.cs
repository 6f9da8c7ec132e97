using System;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// A base class for queries that return exact single property of instance <see cref="IJournalEntry"/>.
    /// </summary>
    /// <typeparam name="TResult">A type of single property of instance <see cref="IJournalEntry"/>.</typeparam>
    public class SingleJournalEntryQuery<TResult> : IQuery<IJournalEntry, TResult>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SingleJournalEntryQuery{TResult}"/> class.
        /// </summary>
        /// <param name="id"><see cref="IJournalEntry.Id"/>.</param>
        public SingleJournalEntryQuery(Guid id)
        {
            // Derived queries add only a constructor, so TResult alone decides which single
            // property of the entry with this Id is requested.
            Id = id;
        }

        /// <summary>
        /// <see cref="IJournalEntry.Id"/>.
        /// </summary>
        public Guid Id { get; set; }
    }
}
