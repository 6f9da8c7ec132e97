using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel.Configuration;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Diagnostic checks of the machine and process that the controller, the agents and the site
    /// share; results go to the running diagnostic test through DiagAssert.
    /// </summary>
    public static class EnvironmentFixture
    {
        private const string ControllerServiceName = "QuaveRen.Server.Controller.Remoting.ControllerServiceImpl";
        private const string RunnerServiceName = "QuaveRen.Server.Runner.Remoting.RunnerServiceImpl";

        /// <summary>
        /// True in the process whose configuration hosts the controller service.
        /// </summary>
        public static bool IsServer
        {
            get { return HostsService(ControllerServiceName); }
        }

        /// <summary>
        /// True in the process whose configuration hosts the runner service (an agent).
        /// </summary>
        public static bool IsAgent
        {
            get { return HostsService(RunnerServiceName); }
        }

        public static void RuntimeInformation()
        {
            DiagAssert.Information(DiagMessage.Create("Diag_RuntimeInformation",
                Environment.MachineName, Environment.OSVersion.ToString(), Environment.Version.ToString(),
                Environment.Is64BitProcess ? "64-bit" : "32-bit", Environment.ProcessorCount));
        }

        /// <summary>
        /// The temporary folder must be writable: rendering and caching keep files there.
        /// </summary>
        public static void DiagnoseEnvironment()
        {
            DiagAssert.RecordThat(() =>
            {
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                File.WriteAllText(file, string.Empty);
                File.Delete(file);
            }, DiagMessage.Create("Diag_TempFolderWritable", Path.GetTempPath()), DiagMessage.Create("Diag_TempFolderWritableInfo"));
        }

        public static void CurrentUser(string descriptionKey, string informationKey)
        {
            DiagAssert.Information(DiagMessage.Create(descriptionKey, Environment.UserDomainName + "\\" + Environment.UserName),
                DiagMessage.Create(informationKey));
        }

        /// <summary>
        /// Lists the log files (*.log) of each folder.
        /// </summary>
        public static void GatherLogInformation(string descriptionKey, params string[] paths)
        {
            foreach (var path in paths.Where(Directory.Exists))
            {
                var logs = Directory.GetFiles(path, "*.log").Select(Path.GetFileName).ToArray();
                DiagAssert.Information(DiagMessage.Create(descriptionKey, path, string.Join(", ", logs)));
            }
        }

        /// <summary>
        /// The Windows services of the product exist only on Windows; elsewhere the programs run as
        /// console hosts, which is reported.
        /// </summary>
        public static void DiagnoseWindowsServicesEnvironment()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                DiagAssert.Warning(DiagMessage.Create("Diag_NoWindowsServices", Environment.OSVersion.ToString()), null);
                return;
            }

            DiagAssert.Information(DiagMessage.Create("Diag_WindowsServices", Environment.MachineName));
        }

        /// <summary>
        /// The configuration file must exist and be a readable configuration.
        /// </summary>
        public static void TestConfig(FileInfo configFile)
        {
            using (DiagAssert.Record(DiagMessage.Create("Diag_ConfigFile", configFile.FullName), DiagMessage.Create("Diag_ConfigFileInfo")))
            {
                DiagAssert.RecordThat(configFile.Exists, DiagMessage.Create("Diag_ConfigFileMissing", configFile.FullName), null);
                DiagAssert.RecordThat(() => ConfigurationManager.OpenMappedExeConfiguration(
                        new ExeConfigurationFileMap { ExeConfigFilename = configFile.FullName }, ConfigurationUserLevel.None).GetSection("appSettings"),
                    DiagMessage.Create("Diag_ConfigFileInvalid", configFile.FullName), null);
            }
        }

        private static bool HostsService(string serviceName)
        {
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
            return serviceModel != null && serviceModel.Services.Services.Cast<ServiceElement>().Any(x => x.Name == serviceName);
        }
    }
}
