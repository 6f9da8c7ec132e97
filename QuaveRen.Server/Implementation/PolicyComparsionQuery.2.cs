/*
 * Wraps a policy as a query whose result is a sequence of policies; the policy is stored without a
 * null check.
 */
using System.Collections.Generic;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
	public class PolicyComparsionQuery:PolicyQuery<IEnumerable<IPolicy>>
	{
		private readonly IPolicy _policy;

		public PolicyComparsionQuery(IPolicy policy)
		{
			_policy = policy;
		}

		public IPolicy Policy
		{
			get { return _policy; }
		}
	}
}
