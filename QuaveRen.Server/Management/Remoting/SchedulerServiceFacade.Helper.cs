using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Management.Remoting
{
	internal partial class SchedulerServiceFacade
	{
		private partial class PolicyDistributionUpdateHelper<TPolicyDistribution, TTemplate>
		{
			/// <summary>
			/// Updates the policy's delivery of the template's kind; a policy that delivers
			/// otherwise gets a new delivery of that kind.
			/// </summary>
			public PolicyDistributionUpdateHelper(Policy policy, TTemplate template, TTemplate oldTemplate)
			{
				_policyDistribution = policy.Distribution as TPolicyDistribution;
				if (_policyDistribution == null)
				{
					_policyDistribution = new TPolicyDistribution();
					policy.Distribution = _policyDistribution;
				}
				_template = template;
				_oldTemplate = oldTemplate;
			}
		}
	}
}
