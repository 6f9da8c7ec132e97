/*
 * Carries a target ID, set once in the constructor, as a PolicyQuery typed over ICachePolicy.
 */
namespace QuaveRen.Server.Implementation
{
	public class CachePolicyQuery : PolicyQuery<Scheduling.ICachePolicy>
	{
		private readonly string _targetId;

		public CachePolicyQuery(string targetId)
		{
			_targetId = targetId;
		}

		public string TargetId { get { return _targetId; } }
	}
}
