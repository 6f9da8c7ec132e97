/*
 * Mutable holder for a journal entry's id, accession code, status, scheduled time and details,
 * with no validation of its own.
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
