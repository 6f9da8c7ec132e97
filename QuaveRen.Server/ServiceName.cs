/*
 * Names and display names under which the agent and server services are known.
 */
namespace QuaveRen.Server
{
    public static class ServiceName
    {
        public const string Agent = "QuaveRen.Agent";
        public const string AgentDisplayName = "QuaveRen 12 Agent";

        public const string Server = "QuaveRen.Server";
        public const string ServerDisplayName = "QuaveRen 12 Server";
    }
}
