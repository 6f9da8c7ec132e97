using QuaveRen.Server.Journal;
using System.Linq.Expressions;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// A query for <see cref="IJournalEntry"/>.
    /// </summary>
    /// <typeparam name="TResult">An expected result type.</typeparam>
    public class JournalEntryQuery<TResult> : IQuery<IJournalEntry, TResult>
    {
    }
}
