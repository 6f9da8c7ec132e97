using System;
using System.Collections.Generic;
using Akka.Actor;
using Akka.Event;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.RestApi.Akka
{
    /// <summary>
    /// Keeps the latest chunk of each resource a runner is writing (told by the agents'
    /// ChunkTrackerFacade) until the resource is complete or stopped.
    /// </summary>
    public class ChunkTracker : ReceiveActor
    {
        private readonly Dictionary<Tuple<Guid, string>, ChunkInfo> _chunks = new Dictionary<Tuple<Guid, string>, ChunkInfo>();

        public ChunkTracker()
        {
            var log = Context.GetLogger();
            Receive<ChunkUpdate>(m => _chunks[Tuple.Create(m.TaskId, m.ResourceName)] = m.Chunk);
            Receive<ChunkComplete>(m =>
            {
                _chunks.Remove(Tuple.Create(m.TaskId, m.ResourceName));
                log.Debug("Chunks of {0} for task {1} complete", m.ResourceName, m.TaskId);
            });
            Receive<StoppedChunk>(m =>
            {
                _chunks.Remove(Tuple.Create(m.TaskId, m.ResourceName));
                log.Debug("Chunks of {0} for task {1} stopped", m.ResourceName, m.TaskId);
            });
        }
    }
}
