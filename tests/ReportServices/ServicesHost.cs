using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.ReportServices.Runtime;
using QuaveRen.Server.Security;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using TeslaDb.Common;

namespace QuaveRen.Tests.ReportServices
{
    /// <summary>
    /// The site of the report services (site/ of the repository: DesignerService.svc,
    /// ReportService.svc, the client-site example in example/) served by QuaveRen.SiteHost from a
    /// temporary folder whose web.config names the test controller (ControllerFixture), its store
    /// and, for the example's proxies, this site and its administrator; one per test run.
    /// </summary>
    internal sealed class ServicesHost
    {
        public const string Admin = "rs-admin";
        public const string AdminPassword = "rs-admin-pw";
        public const string User = "rs-user";
        public const string UserPassword = "rs-user-pw";

        private static readonly object Sync = new object();
        private static ServicesHost _instance;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        private ServicesHost(ControllerFixture controller)
        {
            AddUser(controller, Admin, AdminPassword, Role.AdministratorRole);
            AddUser(controller, User, UserPassword);

            var root = CoreTestHelpers.RepositoryRoot();
            var folder = Path.Combine(controller.Directory, "report-services-site");
            Directory.CreateDirectory(folder);
            foreach (var entry in Directory.GetFileSystemEntries(Path.Combine(root, "site")).Where(x => Path.GetFileName(x) != "web.config"))
                Run("ln", string.Format("-sfn \"{0}\" \"{1}\"", Path.GetFileName(entry) == "bin" ? Path.Combine(root, "build", "bin") : entry, Path.Combine(folder, Path.GetFileName(entry))));

            var port = CoreTestHelpers.FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            File.WriteAllText(Path.Combine(folder, "web.config"), File.ReadAllText(Path.Combine(root, "site", "web.config"))
                .Replace("http://localhost:42011/api/", "http://127.0.0.1:" + controller.RestPort + "/api/")
                .Replace("net.tcp://localhost:7923/ControllerService", ControllerAddress)
                .Replace("http://127.0.0.1:8080/", BaseUrl)
                .Replace("key=\"ReportServerUserName\" value=\"\"", "key=\"ReportServerUserName\" value=\"" + Admin + "\"")
                .Replace("key=\"ReportServerPassword\" value=\"\"", "key=\"ReportServerPassword\" value=\"" + AdminPassword + "\""));

            _process = Process.Start(new ProcessStartInfo("mono",
                string.Format("\"{0}\" --address 127.0.0.1 --port {1} --root \"{2}\" --nonstop", Path.Combine(root, "build", "bin", "QuaveRen.SiteHost.exe"), port, folder))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Stop();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Stop();
            if (!ControllerFixture.Eventually(() => Get("DesignerService.svc?wsdl").Contains("DesignerService"), 60000))
                throw new InvalidOperationException("The site did not start: " + Output);
            // The example page's list is the first caller of the report services, through its proxy.
            FirstList = GetJson("example/ReportService.svc/SelectReports", "query", "{\"FilterBy\":null,\"OrderBy\":\"Name\"}");
        }

        public static ServicesHost Start(ControllerFixture controller)
        {
            lock (Sync)
                return _instance ?? (_instance = new ServicesHost(controller));
        }

        public string BaseUrl { get; }

        /// <summary>The answer of the site's first call of the report services (the example page's list).</summary>
        public string FirstList { get; }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public IDesignerServiceChannel Designer(string path = "DesignerService.svc") => Channel<IDesignerServiceChannel>(path);

        public IReportServiceChannel Reports() => Channel<IReportServiceChannel>("ReportService.svc/soap");

        /// <summary>The body of a GET of the path; the body of the error page for an error status.</summary>
        public string Get(string path)
        {
            try
            {
                using (var client = new WebClient())
                    return client.DownloadString(BaseUrl + path);
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Calls an operation of a service's script endpoint as the page's scripts do: GET, each
        /// parameter JSON in the query string, the answer JSON in "d".
        /// </summary>
        public string GetJson(string path, params string[] namesAndValues) =>
            Get(path + "?" + string.Join("&", Enumerable.Range(0, namesAndValues.Length / 2)
                .Select(i => namesAndValues[2 * i] + "=" + Uri.EscapeDataString(namesAndValues[2 * i + 1]))));

        /// <summary>Lets the test controller license everything until disposed (the tests start behind the licence checks).</summary>
        public static IDisposable Licensed(ControllerFixture controller)
        {
            var container = controller.Container;
            var previous = container.Get<ILicenseManager>();
            container.Remove<ILicenseManager>();
            container.Insert<ILicenseManager>(new FullLicenseManager());
            return new Restore(() =>
            {
                container.Remove<ILicenseManager>();
                container.Insert(previous);
            });
        }

        private T Channel<T>(string path) where T : IClientChannel =>
            ServiceChannelFactory<T>.Create(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(BaseUrl + path));

        /// <summary>The address of the test controller's service, as the tests' configuration gives it.</summary>
        public static string ControllerAddress =>
            ((System.ServiceModel.Configuration.ServicesSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/services"))
                .Services["QuaveRen.Server.Controller.Remoting.ControllerServiceImpl"].Endpoints
                .Cast<System.ServiceModel.Configuration.ServiceEndpointElement>()
                .First(x => x.Contract == typeof(Server.Remoting.Controller.IControllerService).FullName).Address.ToString();

        /// <summary>The test controller's work distribution, at the port of the tests' akka section.</summary>
        public static string MasterPath =>
            "akka.tcp://ARS-Controller-System@127.0.0.1:" + System.Text.RegularExpressions.Regex.Match(
                System.Xml.Linq.XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Root.Element("akka").Value,
                @"port\s*=\s*(\d+)").Groups[1].Value + "/user/master";

        private void Stop()
        {
            if (!_process.HasExited)
                _process.Kill();
        }

        private static void AddUser(ControllerFixture controller, string name, string password, params string[] roles)
        {
            using (var session = controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
            {
                if (!session.GetCollection<User>().AsEnumerable().Any(x => x.Name == name))
                {
                    session.GetCollection<User>().Add(new User { Name = name, Email = name + "@example.test", Password = DefaultSecurityProvider.HashPassword(password), Roles = roles });
                    session.ApplyChanges();
                }
            }
        }

        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _action;

            public Restore(Action action)
            {
                _action = action;
            }

            public void Dispose() => _action();
        }
    }
}
