/*
 * Forwards chunk lifecycle notifications (stopped, complete, updated) for a task and resource to a
 * chunk tracker actor. The actor is addressed through the actor system and a base actor path given
 * at construction. Each public method wraps its arguments in a message and hands it to Tell, which
 * resolves the tracker selection on every send and sends with no sender. Deriving from
 * MarshalByRefObject lets callers in another application domain use it through a proxy.
 */
using System;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Servicing;
using Akka.Remote;

namespace QuaveRen.Server.Runner.TeslaNb
{
	internal class ChunkTrackerFacade : MarshalByRefObject
	{
		private readonly Akka.Actor.ActorSystem _actorSystem;
		private readonly string _baseActorPath;

		public ChunkTrackerFacade(Akka.Actor.ActorSystem actorSystem, string basePath)
		{
			if (actorSystem == null)
			{
				throw new ArgumentNullException("actorSystem");
			}
			if (basePath == null)
			{
				throw new ArgumentNullException("basePath");
			}
			_actorSystem = actorSystem;
			_baseActorPath = basePath;
		}
		public void StoppedChunk(Guid taskId, string resourceName)
		{
			Tell(new StoppedChunk(taskId, resourceName));
		}

		public void ChunkComplete(Guid taskId, string resourceName)
		{
			Tell(new ChunkComplete(taskId, resourceName));
		}

		public void ChunkUpdate(Guid taskId, string resourceName, ChunkInfo chunk)
		{
			Tell(new ChunkUpdate(taskId, resourceName, chunk));
		}

		private void Tell(object message)
		{
			// Transport failures are logged and rethrown wrapped in
			// CrossDomainAkkaRemoteTransportException. This catch comes before the general one, so
			// such errors are not logged twice.
			try
			{
				_actorSystem.SelectChunkTracker(_baseActorPath).Tell(message, null);
			}
			catch (RemoteTransportException ex)
			{
				DiagContext.Runner.TraceError(string.Format("RemoteTransportException has been thrown. Error:{0} \n {1} \n InnerError: {2}", 
					ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : string.Empty));
				throw new CrossDomainAkkaRemoteTransportException(ex);
			}
			catch (Exception ex)
			{
				DiagContext.Runner.TraceError(string.Format("Trying to send a message to ChanckTracker an exception was thrown. Error:{0} \n {1} \n InnerError: {2}", 
					ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : string.Empty));
				// A bare throw rethrows the original exception with its stack trace intact.
				throw;
			}
		}
	}
}
