/*
 * Forwards chunk progress events for a task to a chunk tracker actor, reached through the agent's
 * actor system and base path. Each public method wraps its arguments in a message and sends it
 * with Tell, so delivery is not awaited. Transport failures are logged and rethrown to the caller.
 */
using System;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Servicing;
using Akka.Actor;
using Akka.Remote;

namespace QuaveRen.Server.Runner.TeslaNb
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets code in another AppDomain call this object through a
    /// proxy.
    /// </summary>
    internal class ChunkTrackerFacade : MarshalByRefObject
    {
        private readonly ActorSystem _actorSystem;
        private readonly string _baseActorPath;

        public ChunkTrackerFacade(ActorSystem actorSystem, string basePath)
        {
            if (actorSystem == null)
                throw new ArgumentNullException("actorSystem");

            if (basePath == null)
                throw new ArgumentNullException("basePath");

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
            try
            {
                // The tracker selection is rebuilt on every send from the stored actor system and
                // base path, and the message goes out with a null sender.
                ArsActors.SelectChunkTracker(_actorSystem, _baseActorPath).Tell(message, null);
            }
            catch (RemoteTransportException remoteException)
            {
                DiagContext.Runner.TraceError(string.Format(
                    "RemoteTransportException has been thrown. Error:{0} \n {1} \n InnerError: {2}",
                    remoteException.Message, remoteException.StackTrace,
                    remoteException.InnerException != null ? remoteException.InnerException.Message : string.Empty));

                // Wrapping changes the type callers catch: they see
                // CrossDomainAkkaRemoteTransportException, built from the original exception.
                throw new CrossDomainAkkaRemoteTransportException(remoteException);
            }
            catch (Exception e)
            {
                DiagContext.Runner.TraceError(string.Format(
                    "Trying to send a message to ChanckTracker an exception was thrown. Error:{0} \n {1} \n InnerError: {2}",
                    e.Message, e.StackTrace, e.InnerException != null ? e.InnerException.Message : string.Empty));

                // Any other failure is rethrown unchanged after logging, keeping its stack trace.
                // The wrapped exception above does not reach this block because it is thrown from
                // a sibling catch.
                throw;
            }
        }
    }
}
