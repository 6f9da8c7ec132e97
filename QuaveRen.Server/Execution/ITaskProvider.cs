using System;

namespace QuaveRen.Server.Execution
{
	/// <summary>
	/// Provides interface that is used by the Server to acquire tasks.
	/// </summary>
	public interface ITaskProvider
	{
		/// <summary>
		/// Takes the task with the given id.
		/// </summary>
		ITask TakeTask(Guid id);
	}
}
