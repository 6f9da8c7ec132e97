using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaveRen.Server.Configuration;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// The controller's configuration store as the server parts use it: one dictionary per section.
    /// </summary>
    internal sealed class MemoryConfiguration : IConfiguration
    {
        private readonly Dictionary<ConfigurationSection, IDictionary<string, string>> _sections = new Dictionary<ConfigurationSection, IDictionary<string, string>>();

        public IDictionary<string, string> Get(ConfigurationSection section)
        {
            IDictionary<string, string> settings;
            // An unknown section yields a new empty dictionary rather than null or an exception.
            return _sections.TryGetValue(section, out settings) ? new Dictionary<string, string>(settings) : new Dictionary<string, string>();
        }

        public void Set(ConfigurationSection section, IDictionary<string, string> settings)
        {
            _sections[section] = new Dictionary<string, string>(settings);
        }
    }

    internal static class CoreTestHelpers
    {
        public static int FreePort()
        {
            // Binding port 0 lets the OS choose the port, which is read back and then released for
            // the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDirectory()
        {
            // A Guid suffix keeps concurrent or repeated tests from sharing a folder.
            var path = Path.Combine(Path.GetTempPath(), "quaveren-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The folder of the repository (the one holding QuaveRen.slnx).
        /// </summary>
        public static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up parent folders from the test binaries' folder until one holds
            // QuaveRen.slnx. Returns null if the file-system root is passed without finding it.
            while (directory != null && !File.Exists(Path.Combine(directory.FullName, "QuaveRen.slnx")))
            {
                directory = directory.Parent;
            }
            return directory?.FullName;
        }
    }

    /// <summary>
    /// A minimal SMTP server on 127.0.0.1 that accepts one session and keeps the message it got.
    /// </summary>
    internal sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Task<string> _session;

        public SmtpSink()
        {
            // Port 0 makes the OS choose a free port, and Port exposes it to the code under test.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Serving starts in the constructor, so the listener is accepting before any client
            // connects.
            _session = Task.Run(() => Serve());
        }

        public int Port { get; private set; }

        public List<string> Recipients { get; } = new List<string>();

        /// <summary>
        /// The DATA of the message, or null when none came within the time.
        /// </summary>
        public string WaitForMessage(TimeSpan timeout)
        {
            // Returns null when the session has not ended within the timeout. Otherwise it returns
            // the DATA text, which is also null if the client quit without sending any.
            return _session.Wait(timeout) ? _session.Result : null;
        }

        private string Serve()
        {
            using (var client = _listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                client.ReceiveTimeout = 10000;
                writer.WriteLine("220 127.0.0.1 test sink");
                string data = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Commands are matched upper-cased, but the recipient is cut from the original
                    // line so its casing is kept.
                    var command = line.ToUpperInvariant();
                    if (command.StartsWith("EHLO") || command.StartsWith("HELO"))
                    {
                        writer.WriteLine("250 127.0.0.1");
                    }
                    else if (command.StartsWith("RCPT TO:"))
                    {
                        // Skips the 8 characters of RCPT TO:, then trims spaces and angle
                        // brackets, so RCPT TO: <x> records x.
                        Recipients.Add(line.Substring(8).Trim().Trim('<', '>'));
                        writer.WriteLine("250 OK");
                    }
                    else if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var text = new StringBuilder();
                        // Collects message lines until a line holding a single dot or the end of
                        // the stream. Each line is appended with a line break.
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            text.AppendLine(line);
                        }
                        // A later DATA command in the same session overwrites the earlier message.
                        data = text.ToString();
                        writer.WriteLine("250 OK");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 Bye");
                        break;
                    }
                    else
                    {
                        // Any other command, such as MAIL FROM, is simply acknowledged so the
                        // client keeps going.
                        writer.WriteLine("250 OK");
                    }
                }
                return data;
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes a still-pending accept throw, which ends the session
            // task as faulted instead of leaving it blocked.
            _listener.Stop();
        }
    }
}
