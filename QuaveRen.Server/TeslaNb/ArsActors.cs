using Akka.Actor;

namespace QuaveRen.Server
{
    /// <summary>
    /// Selects the controller's actors an agent talks to, from the address of the controller's
    /// actor system ("akka.tcp://system@host:port").
    /// </summary>
    public static class ArsActors
    {
        public const string AgentWatcherPath = "/user/agent-watcher";
        public const string ChunkTrackerPath = "/user/chunk-tracker";

        public static ActorSelection SelectAgentWatcher(this ActorSystem system, string basePath)
        {
            return system.ActorSelection(basePath.TrimEnd('/') + AgentWatcherPath);
        }

        public static ActorSelection SelectChunkTracker(this ActorSystem system, string basePath)
        {
            return system.ActorSelection(basePath.TrimEnd('/') + ChunkTrackerPath);
        }
    }
}
