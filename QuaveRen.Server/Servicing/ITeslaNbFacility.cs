using Akka.Actor;
using System;

namespace QuaveRen.Server.Servicing
{
	/// <summary>
	/// Tesla NB facility.
	/// </summary>
	public interface ITeslaNbFacility: IDisposable
	{
		/// <summary>
		/// Gets the actor system.
		/// </summary>
		/// <value>
		/// The actor system.
		/// </value>
		ActorSystem ActorSystem { get; }
		
		/// <summary>
		/// Enqueues the specified task identifier.
		/// </summary>
		/// <param name="taskId">The task identifier.</param>
		void Enqueue(Guid taskId);


		/// <summary>
		/// Cancels the specified task identifier.
		/// </summary>
		/// <param name="taskId">The task identifier.</param>
		void Cancel (Guid taskId);

		/// <summary>
		/// Cancels the render.
		/// </summary>
		/// <param name="taskId">The task identifier.</param>
		void CancelRender (Guid taskId);
	}
}
