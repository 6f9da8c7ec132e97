using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using QuaveRen.Server.Controller;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Servicing;
using Xunit;

namespace QuaveRen.Tests.Controller
{
    /// <summary>
    /// The report server as the controller program starts it (ReportServer.StartServer), with its
    /// services on the ports of tests/app.config and its files in a temporary folder.
    /// </summary>
    public sealed class ControllerFixture : IDisposable
    {
        public const string ControllerAddress = "net.tcp://localhost:17923/ControllerService";
        public const string MexAddress = "net.tcp://localhost:17924/ControllerService/mex";
        public const string DiagnosticsAddress = "net.tcp://localhost:17926/DiagnosticService";

        public ControllerFixture()
        {
            Directory = Path.Combine(Path.GetTempPath(), "quaveren-controller-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            AppDomain.CurrentDomain.SetData("DataDirectory", Directory + Path.DirectorySeparatorChar);
            RestPort = FreePort();
            TestThreads.Run(() => Server = ReportServer.StartServer(new ReportServerConfiguration
            {
                RestServerPort = RestPort,
                SiteDirectoy = new DirectoryInfo(Path.Combine(Directory, "site")),
                StorageFile = new FileInfo(Path.Combine(Directory, "storage.db"))
            }));
        }

        public string Directory { get; }

        public int RestPort { get; }

        public ReportServer Server { get; private set; }

        public IServiceContainer Container =>
            Server.DiagnosticsHost.Extensions.Find<ServiceContainerHostExtension>().ServiceContainer;


        /// <summary>
        /// A client of the controller service built as the agents and the admin site build theirs.
        /// </summary>
        public static IControllerServiceChannel Client()
        {
            return ServiceChannelFactory<IControllerServiceChannel>.Create(Binding(), new EndpointAddress(ControllerAddress));
        }

        /// <summary>
        /// The services' binding (tests/app.config): net.tcp without security and without the
        /// transaction-flow element, which under Mono leaves an ambient transaction behind.
        /// </summary>
        public static System.ServiceModel.Channels.Binding Binding()
        {
            return new System.ServiceModel.Channels.CustomBinding(
                new System.ServiceModel.Channels.BinaryMessageEncodingBindingElement(),
                new System.ServiceModel.Channels.TcpTransportBindingElement());
        }

        public static T Call<T>(Func<IControllerService, T> call)
        {
            var channel = Client();
            try
            {
                var result = call(channel);
                // Closed, not aborted: under Mono sessions the clients drop stay counted against
                // the service's session throttle, and the controller then accepts no connection.
                channel.Close();
                return result;
            }
            finally
            {
                channel.Abort();
            }
        }

        public static void Call(Action<IControllerService> call)
        {
            Call<object>(x => { call(x); return null; });
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits until the condition holds or the time is up; returns whether it held.
        /// </summary>
        public static bool Eventually(Func<bool> condition, int milliseconds = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (condition())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(200);
            }
            return condition();
        }

        public void Dispose()
        {
            Server.Dispose();
            // Akka.Remote stops DotNetty's event-loop threads ("SingleThreadEventExecutor worker")
            // some seconds after the actor system (up to 15 s); if xunit unloads the test domain
            // before they are gone, it deadlocks. Their names are in /proc/self/task.
            Eventually(() => !System.IO.Directory.GetDirectories("/proc/self/task").Any(IsTransportThread), 30000);
        }

        private static bool IsTransportThread(string task)
        {
            try
            {
                return File.ReadAllText(Path.Combine(task, "comm")).StartsWith("SingleThreadEve", StringComparison.Ordinal);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    [CollectionDefinition("Controller")]
    public sealed class ControllerCollection : ICollectionFixture<ControllerFixture>
    {
    }

    /// <summary>
    /// A test's own licence manager: it licenses every subject with a full licence. It stands in
    /// for the program's licence manager only inside a test, to reach the code behind the checks.
    /// </summary>
    internal sealed class FullLicenseManager : ILicenseManager
    {
        public IEnumerable<LicenseInfo> GetLicenses() => new[] { GetLicenseInfo(SubjectFactory.GetControllerId()) };

        public string GetActivationKey(string serialKey) => throw new NotSupportedException();

        public void AddLicense(string serialKey, string activationKey, string licenseKey) => throw new NotSupportedException();

        public void RemoveLicense(string serialKey) => throw new NotSupportedException();

        public void Activate(Guid subjectId)
        {
        }

        public void Deactivate(Guid subjectId)
        {
        }

        public LicenseStatus GetLicenseStatus(Guid subjectId) => LicenseStatus.Activated;

        public LicenseInfo GetLicenseInfo(Guid subjectId) => new LicenseInfo("TEST", PackageCode.Pro, LicenseStatus.Activated, 30);
    }
}
