using System;
using System.Configuration;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;

namespace QuaveRen.Server.Controller.Host
{
    /// <summary>
    /// Starts the report server (storage, REST API, diagnostics and controller services), waits
    /// for SIGINT or SIGTERM and stops it.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // The storage file, the databases and the site directory are given relative to the
            // program's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(ConfigurationManager.AppSettings["Controller.DataDirectory"]);

            var configuration = new ReportServerConfiguration
            {
                RestServerPort = int.Parse(ConfigurationManager.AppSettings["RestApi.Port"]),
                SiteDirectoy = new DirectoryInfo(ConfigurationManager.AppSettings["RestApi.SiteDirectory"])
            };

            ReportServer server;
            try
            {
                server = ReportServer.StartServer(configuration);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The report server failed to start: " + e);
                return 1;
            }

            Console.WriteLine("The report server is running. Stop it with Ctrl+C or SIGTERM.");
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            UnixSignal.WaitAny(signals);

            server.Dispose();
            Console.WriteLine("The report server stopped.");
            // The work distribution's network threads outlive its actor system; leaving through
            // Exit ends them instead of having the runtime abort them at the end of Main.
            Environment.Exit(0);
            return 0;
        }
    }
}
