/*
 * Query for the policy history entries of a target, optionally narrowed to specific policy ids.
 */
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    public class PolicyHistoryQuery : PolicyQuery<PolicyHistoryEntry[]>
    {
        private readonly string _targetId;
        private readonly string[] _policyIds;

        /// <summary>
        /// Chains to the two-argument constructor with null policy ids, so PolicyIds is null for
        /// this form.
        /// </summary>
        public PolicyHistoryQuery(string targetId)
            : this(targetId, null)
        {
        }

        public PolicyHistoryQuery(string targetId, string[] policyIds)
        {
            _targetId = targetId;
            _policyIds = policyIds;
        }

        public string TargetId
        {
            get { return _targetId; }
        }

        public string[] PolicyIds
        {
            get { return _policyIds; }
        }
    }
}
