/*
 * Holds a target id and an accession code as a query over IPolicy, and exposes both through
 * read-only properties.
 */
using System.Linq.Expressions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class AccessionCodePolicyQuery : PolicyQuery<IPolicy>
    {
        private readonly string _targetId;
        private readonly string _accessionCode;

        public AccessionCodePolicyQuery(string targetId, string accessionCode)
        {
            _targetId = targetId;
            _accessionCode = accessionCode;
        }

        public string TargetId => _targetId;

        public string AccessionCode => _accessionCode;
    }
}
