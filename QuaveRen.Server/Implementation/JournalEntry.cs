/*
 * A mutable data holder implementing IJournalEntry, with an identifier, accession code, status,
 * scheduled time and a details object.
 */
using System;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Implementation
{
    public class JournalEntry : IJournalEntry
    {
        public Guid Id { get; set; }
        public string AccessionCode { get; set; }
        public JournalEntryStatus Status { get; set; }
        public DateTime ScheduledTime { get; set; }
      
        public IJournalEntryDetails Details { get; set; }
    }
}
