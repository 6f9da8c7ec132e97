namespace QuaveRen.Server.Implementation
{
	using System;

	using QuaveRen.Server.Execution;

	/// <summary>
	/// How a task's result is cached and distributed.
	/// </summary>
	[Serializable]
	public class TaskPolicy : ITaskPolicy
	{
		public TaskPolicy(ITaskCachePolicy cacheInfo, ITaskDistribution distribution)
		{
			CachePolicy = cacheInfo;
			TaskDistribution = distribution;
		}

		public ITaskCachePolicy CachePolicy { get; private set; }

		/// <summary>
		/// Null when the result is not distributed.
		/// </summary>
		public ITaskDistribution TaskDistribution { get; private set; }
	}
}
