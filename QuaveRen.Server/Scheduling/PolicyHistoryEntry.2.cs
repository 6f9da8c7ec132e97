/*
 * Pairs a policy's id, name and target with a journal entry and an expiry flag, in an immutable
 * record whose readonly fields are set only by the constructor.
 */
using System;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Scheduling
{
    public class PolicyHistoryEntry
    {
        private readonly Guid _policyId;
        private readonly string _policyName;
        private readonly string _targetId;
        private readonly bool _isExpired;
        private readonly IJournalEntry _journalEntry;

        public PolicyHistoryEntry(Guid policyId, string policyName, string targetId, bool isExpired, IJournalEntry journalEntry)
        {
            // An empty policy name passes, because only null is rejected.
            if (policyName == null)
                throw new ArgumentNullException("policyName");
            // Unlike policyName, an empty targetId is rejected too, still with
            // ArgumentNullException. policyId gets no check, so Guid.Empty is accepted.
            if (string.IsNullOrEmpty(targetId))
                throw new ArgumentNullException("targetId");
            if (journalEntry == null)
                throw new ArgumentNullException("journalEntry");

            _policyId = policyId;
            _targetId = targetId;
            _policyName = policyName;
            _isExpired = isExpired;
            _journalEntry = journalEntry;
        }

        public Guid PolicyId { get { return _policyId; } }
        public string PolicyName { get { return _policyName; } }
        public string TargetId { get { return _targetId; } }
        public bool IsExpired { get { return _isExpired; } }
        public IJournalEntry JournalEntry { get { return _journalEntry; } }
    }
}
