using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using QuaveRen.Tests.Core;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The agent program (build/bin/QuaveRen.Agent.exe) run from a folder of its own: links to the
    /// program's files and its config with the test's addresses (the agent writes its id there).
    /// </summary>
    internal sealed class AgentProcess : IDisposable
    {
        private const string Exe = "QuaveRen.Agent.exe";
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public AgentProcess(string controllerAddress, string masterPath, string storeEndpoint)
        {
            Folder = CoreTestHelpers.TempDirectory();
            var bin = Path.Combine(CoreTestHelpers.RepositoryRoot(), "build", "bin");
            Run("/bin/sh", "-c \"ln -s '" + bin + "'/* '" + Folder + "'/\"");
            File.Delete(Path.Combine(Folder, Exe));
            File.Delete(ConfigFile);
            File.Copy(Path.Combine(bin, Exe), Path.Combine(Folder, Exe));

            var config = XDocument.Load(Path.Combine(bin, Exe + ".config"));
            var settings = config.Root.Element("appSettings");
            settings.Elements("add").Where(x => (string)x.Attribute("key") == "RunnerService.AgentId").Remove();
            Set(settings, "RunnerService.ControllerMasterPath", masterPath);
            Set(settings, "RunnerService.CacheDirectory", Path.Combine(Folder, "cache"));
            Set(settings, "StoreEndpoint", storeEndpoint);
            // The agent's services move to a free port; its client endpoint points at the controller.
            var services = "http://localhost:" + CoreTestHelpers.FreePort() + "/";
            RunnerAddress = services + "RunnerService";
            foreach (var endpoint in config.Root.Element("system.serviceModel").Descendants("endpoint"))
            {
                var address = (string)endpoint.Attribute("address");
                endpoint.SetAttributeValue("address", address.StartsWith("http://localhost:5050/") ? address.Replace("http://localhost:5050/", services) : controllerAddress);
            }
            config.Save(ConfigFile);

            // A watchdog sends the agent SIGINT once this test process is gone (a run killed by a
            // timeout never disposes it) and ends with the agent; the shell becomes the agent
            // (exec), so $$ is the agent's id.
            var test = Process.GetCurrentProcess().Id;
            var watchdog = "(while kill -0 " + test + " && kill -0 $$; do sleep 2; done 2>/dev/null; kill -0 $$ && kill -INT $$) </dev/null >/dev/null 2>&1 & exec mono " + Exe;
            _process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + watchdog + "\"")
            {
                WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            for (var i = 0; i < 600 && !Output.Contains("The agent is running.") && !_process.HasExited; i++) Thread.Sleep(100);
            if (!Output.Contains("The agent is running."))
            {
                Dispose();
                throw new InvalidOperationException("The agent did not start: " + Output);
            }
        }

        public string Folder { get; }

        public string ConfigFile => Path.Combine(Folder, Exe + ".config");

        /// <summary>The agent's runner service (cache over WCF).</summary>
        public string RunnerAddress { get; }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>The id the controller gave the agent, as the agent saved it in its config.</summary>
        public Guid AgentId
        {
            get
            {
                XElement id;
                try
                {
                    id = XDocument.Load(ConfigFile).Root.Element("appSettings").Elements("add")
                        .FirstOrDefault(x => (string)x.Attribute("key") == "RunnerService.AgentId");
                }
                catch (System.Xml.XmlException)
                {
                    // The agent is writing the file.
                    return Guid.Empty;
                }
                return id == null ? Guid.Empty : Guid.Parse((string)id.Attribute("value"));
            }
        }

        /// <summary>Stops the agent as its operator does (SIGINT) and gives its exit code.</summary>
        public int Stop()
        {
            Run("kill", "-INT " + _process.Id);
            if (!_process.WaitForExit(60000))
            {
                _process.Kill();
            }
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                Stop();
            }
        }

        private static void Set(XElement settings, string key, string value)
        {
            settings.Elements("add").Where(x => (string)x.Attribute("key") == key).Remove();
            settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
        }

        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
