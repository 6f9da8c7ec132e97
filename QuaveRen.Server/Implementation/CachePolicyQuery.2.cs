/*
 * Carries a target identifier as a policy query whose result is a single ICachePolicy, with no
 * logic beyond holding the id.
 */
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    public class CachePolicyQuery : PolicyQuery<ICachePolicy>
    {
        private readonly string _targetId;

        public CachePolicyQuery(string targetId)
        {
            _targetId = targetId;
        }

        public string TargetId
        {
            get { return _targetId; }
        }
    }
}
