using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Hosting;

namespace QuaveRen.SiteHost
{
    /// <summary>
    /// Serves an ASP.NET folder over HTTP: QuaveRen.SiteHost.exe --address 127.0.0.1 --port 8080
    /// --root site [--nonstop]. The folder's bin/ must hold this program (the site's bin is the
    /// build output). It runs until stopped (SIGINT/SIGTERM), or, without --nonstop, until Enter.
    /// The site runs in a child process of this program, started again when the site changes or
    /// the child dies.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var address = "127.0.0.1";
            var port = 8080;
            var root = Directory.GetCurrentDirectory();
            var nonstop = false;
            var parent = 0;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--address": address = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--root": root = args[++i]; break;
                    case "--nonstop": nonstop = true; break;
                    case "--parent": parent = int.Parse(args[++i]); break;
                    default:
                        Console.Error.WriteLine("Usage: QuaveRen.SiteHost.exe --address <ip> --port <port> --root <folder> [--nonstop]");
                        return 2;
                }
            }

            if (parent == 0)
            {
                return Supervise(args);
            }
            Watch(parent);

            root = Path.GetFullPath(root);
            var host = Start(address, port, root);
            Console.WriteLine("Listening on http://{0}:{1}/ (root {2})", address, port, root);

            var stop = new ManualResetEvent(false);
            if (!nonstop)
            {
                Console.WriteLine("Press Enter to stop.");
                new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            }

            // When the site changes (web.config, bin), the Listener ends this process and the first
            // one starts another.
            stop.WaitOne();
            host.Stop();
            return 0;
        }

        internal const int Restart = 3;

        private static int Supervise(string[] args)
        {
            var arguments = string.Join(" ", args.Select(x => "\"" + x + "\""));
            var program = typeof(Program).Assembly.Location;
            while (true)
            {
                var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} --parent {2}", program, arguments, Process.GetCurrentProcess().Id))
                {
                    UseShellExecute = false
                };
                // A crash report without gdb's backtrace, which can take minutes.
                start.EnvironmentVariables["MONO_DEBUG"] = "no-gdb-backtrace";
                using (var child = Process.Start(start))
                {
                    child.WaitForExit();
                    if (child.ExitCode == 0)
                    {
                        return 0;
                    }
                    if (child.ExitCode != Restart)
                    {
                        Console.Error.WriteLine("The site's process ended ({0}); starting it again.", child.ExitCode);
                    }
                }
            }
        }

        /// <summary>Ends the child when this program's first process is gone (killed or stopped).</summary>
        private static void Watch(int parent)
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        if (!Process.GetProcessById(parent).HasExited)
                        {
                            continue;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    Process.GetCurrentProcess().Kill();
                }
            }) { IsBackground = true }.Start();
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
            // ASP.NET unloads this domain when the site changes: the process ends instead, once the
            // requests under way are done (a page that saves web.config is still writing it), and
            // the first one starts another (Mono's unload at times crashes or hangs).
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                if (!_stopped)
                {
                    SpinWait.SpinUntil(() => Volatile.Read(ref _requests) == 0, 10000);
                    Exit(Program.Restart);
                }
            };
            new Thread(Accept) { IsBackground = true, Name = "SiteHost" }.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
        }

        private bool _stopped;

        private int _requests;

        [DllImport("libc", EntryPoint = "_exit")]
        private static extern void Exit(int status);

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
                Interlocked.Increment(ref _requests);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Process(context);
                    Interlocked.Decrement(ref _requests);
                });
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
