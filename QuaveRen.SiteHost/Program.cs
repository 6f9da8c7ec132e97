using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Hosting;

namespace QuaveRen.SiteHost
{
    /// <summary>
    /// Serves an ASP.NET folder over HTTP: QuaveRen.SiteHost.exe --address 127.0.0.1 --port 8080
    /// --root site [--nonstop]. The folder's bin/ must hold this program (the site's bin is the
    /// build output). It runs until stopped (SIGINT/SIGTERM), or, without --nonstop, until Enter.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var address = "127.0.0.1";
            var port = 8080;
            var root = Directory.GetCurrentDirectory();
            var nonstop = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--address": address = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--root": root = args[++i]; break;
                    case "--nonstop": nonstop = true; break;
                    default:
                        Console.Error.WriteLine("Usage: QuaveRen.SiteHost.exe --address <ip> --port <port> --root <folder> [--nonstop]");
                        return 2;
                }
            }

            root = Path.GetFullPath(root);
            var host = Start(address, port, root);
            Console.WriteLine("Listening on http://{0}:{1}/ (root {2})", address, port, root);

            var stop = new ManualResetEvent(false);
            if (!nonstop)
            {
                Console.WriteLine("Press Enter to stop.");
                new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            }

            // ASP.NET unloads the site's domain when the site changes (web.config, bin); the site
            // is then started again in a new one.
            while (!stop.WaitOne(1000))
            {
                try
                {
                    host.Ping();
                }
                catch (AppDomainUnloadedException)
                {
                    host = Start(address, port, root);
                }
            }
            host.Stop();
            return 0;
        }

        private static Listener Start(string address, int port, string root)
        {
            var host = (Listener)ApplicationHost.CreateApplicationHost(typeof(Listener), "/", root);
            host.Start(address, port);
            return host;
        }
    }

    /// <summary>
    /// Lives in the site's application domain: takes the requests and hands each to ASP.NET.
    /// </summary>
    public sealed class Listener : MarshalByRefObject
    {
        private HttpListener _listener;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Start(string address, int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(string.Format("http://{0}:{1}/", address, port));
            _listener.Start();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => _listener.Close();
            new Thread(Accept) { IsBackground = true, Name = "SiteHost" }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public void Ping()
        {
        }

        private void Accept()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Process(context));
            }
        }

        private static void Process(HttpListenerContext context)
        {
            try
            {
                System.Web.HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
