/*
 * Holds a report target id and an accession code as the criteria of a policy query over IPolicy.
 */
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class AccessionCodePolicyQuery : Implementation.PolicyQuery<IPolicy>
    {
        private readonly string _targetId;
        private readonly string _accessionCode;

        /// <summary>
        /// Both values are stored as given; null is not rejected.
        /// </summary>
        public AccessionCodePolicyQuery(string targetId, string accessionCode)
        {
            _targetId = targetId;
            _accessionCode = accessionCode;
        }

        public string TargetId
        {
            get { return _targetId; }
        }

        public string AccessionCode
        {
            get { return _accessionCode; }
        }
    }
}
