/*
 * Generic query over policies returning TResult; it declares no members, so it only fixes the type
 * arguments of IQuery.
 */
namespace QuaveRen.Server.Scheduling
{
	public class PolicyQuery<TResult> : IQuery<IPolicy, TResult>
	{
	}
}
