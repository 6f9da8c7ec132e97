/*
 * Query selecting a single policy by its Guid, returning it as IPolicy.
 */
using System;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
	public class PolicyInstanceQuery : PolicyQuery<IPolicy>
	{
		private readonly Guid _id;

		public PolicyInstanceQuery(Guid id)
		{
			_id = id;
		}

		public Guid Id
		{
			get { return _id; }
		}
	}
}
