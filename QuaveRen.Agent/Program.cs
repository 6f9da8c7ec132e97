using System;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;
using QuaveRen.Server.Runner;

namespace QuaveRen.Server.Agent
{
    /// <summary>
    /// Starts the report-execution agent (runner, diagnostics and TeslaNb workers), waits for
    /// SIGINT or SIGTERM and stops it.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // The runner keeps its cache and sandbox configuration relative to the working directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // Set up before anything can ask the agent to stop.
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            AgentBox agent;
            try
            {
                agent = AgentBox.StartAgent(new AgentConfiguration());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The agent failed to start: " + e);
                return 1;
            }

            Console.WriteLine("The agent is running. Stop it with Ctrl+C or SIGTERM.");
            UnixSignal.WaitAny(signals);

            agent.Dispose();
            Console.WriteLine("The agent stopped.");
            // Exit at once: Mono would otherwise abort the transport threads Akka.Remote leaves
            // behind, with error output.
            Environment.Exit(0);
            return 0;
        }
    }
}
