/*
 * Query for the policies tied to a target id, answered as a sequence of policies; the id is stored
 * without a null check.
 */
using System.Collections.Generic;

using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    public class TargetPolicyQuery : PolicyQuery<IEnumerable<IPolicy>>
    {
        private readonly string _targetId;

        public TargetPolicyQuery(string targetId)
        {
            _targetId = targetId;
        }

        public string TargetId
        {
            get { return _targetId; }
        }
    }
}
