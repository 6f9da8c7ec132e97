/*
 * A query over journal entries that yields a Job, picked by the accession code passed to the
 * constructor.
 */
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Implementation
{
    public class JournalEntryJobQuery : IQuery<IJournalEntry, Job>
    {
        public JournalEntryJobQuery(string accessionCode)
        {
            AccessionCode = accessionCode;
        }
        
        public string AccessionCode { get; set; }
    }
}
