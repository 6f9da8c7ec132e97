/*
 * Reads the runner service's settings from the application configuration and falls back to a
 * default when a value is missing or does not parse. The cache and assembly directories are each
 * resolved once under a shared lock, created on disk, and kept in volatile fields. The config
 * files directory is fixed to the process's current directory when the class is first used. The
 * agent id is written to, and read back from, the executable's configuration file itself. Custom
 * full-trust assemblies come from a pipe-separated setting and are parsed into strong names.
 */
using System.Reflection;

namespace QuaveRen.Server.Runner.Resources
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Permissions;
    using System.Security.Policy;

    using QuaveRen.DataModel.SemanticModeling.RelationalModel;
    using QuaveRen.Server.Diagnostics;

    /// <summary>
    /// A class providing settings for the runner service.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Every key read here starts with this prefix, for example "RunnerService.CacheDirectory".
        /// </summary>
        private const string Prefix = "RunnerService.";

        private const string CacheDirectoryProperty = Prefix + "CacheDirectory";
        private const string AssemblyDirectoryProperty = Prefix + "AssemblyDirectory";
        private const string IncludeExceptionDetailProperty = Prefix + "IncludeExceptionDetail";
        private const string ExperationPeriod = Prefix + "TemporaryExpiration";
        private const string AgentIdProperty = Prefix + "AgentId";
        private const string MemoryReportSizeProperty = Prefix + "MaxInMemoryReportSize";
        private const string FullTrustAssembliesPropery = Prefix + "FullTrustAssemblies";
        private const string ControllerMasterPathProperty = Prefix + "ControllerMasterPath";
        private const string MemoryLimitProperty = Prefix + "MemoryLimit";

        /// <summary>
        /// One lock guards the first-time resolution of both lazily created directories.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// Marked volatile so that the unlocked check in the getters reads the latest assigned
        /// reference.
        /// </summary>
        private static volatile DirectoryInfo _cacheDirectory;
        private static volatile DirectoryInfo _assemblyDirectory;

        private const int DefaultInMemoryReportSize = 10000;

        static Settings()
        {
            // Captured once, in the static constructor, so later changes to the current directory
            // do not move it.
            SandboxConfigFilesDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());
        }

        public static int TemporaryExpiration
        {
            get
            {
                int result;
                if (!int.TryParse(ConfigurationManager.AppSettings[ExperationPeriod], out result))
                {
                    // Applies only when the setting is missing or not an integer. A parsed zero or
                    // negative value is returned as it is.
                    result = 30;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the directory in which the cache files are to be stored.
        /// </summary>
        /// <value>The cache directory.</value>
        public static DirectoryInfo CacheDirectory
        {
            get
            {
                // The unlocked test skips the lock once the directory is resolved. The second
                // test, inside the lock, stops two threads that both saw null from resolving it
                // twice.
                if (_cacheDirectory == null)
                {
                    lock (_syncRoot)
                    {
                        if (_cacheDirectory == null)
                        {
                            // A relative default such as "Cache" is resolved against the process's
                            // current directory when the DirectoryInfo is built.
                            _cacheDirectory = FetchDirectory(CacheDirectoryProperty, () => "Cache");
                        }
                    }
                }

                return _cacheDirectory;
            }
        }

        /// <summary>
        /// Gets the Runner Service Config Files Directory.
        /// </summary>
        /// <value>The cache files directory.</value>
        public static DirectoryInfo SandboxConfigFilesDirectory { get; private set; }

        /// <summary>
        /// Gets the directory for temporary assembly location.
        /// </summary>
        /// <value>The assembly to be used.</value>
        public static DirectoryInfo AssemblyDirectory
        {
            get
            {
                if (_assemblyDirectory == null)
                {
                    lock (_syncRoot)
                    {
                        if (_assemblyDirectory == null)
                        {
                            // The default is an "assembly" folder next to the file of the
                            // executing assembly.
                            _assemblyDirectory = FetchDirectory(
                                AssemblyDirectoryProperty,
                                () => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assembly"));
                        }
                    }
                }

                return _assemblyDirectory;
            }
        }

        /// <summary>
        /// Gets a boolean value indicating whether to include full exception
        /// details in the exceptions with which the runner throws.
        /// </summary>
        public static bool IncludeExceptionDetail
        {
            get
            {
                bool shouldIncludeDetail;
                // Only text that bool.TryParse accepts, such as "true" or "False", sets the value;
                // any other text is treated as unparsed.
                if (!bool.TryParse(ConfigurationManager.AppSettings[IncludeExceptionDetailProperty], out shouldIncludeDetail))
                {
                    // We use false as default since exception details should only be included
                    // if the ARS server is configured to do so (based on the IncludeExceptionDetailProperty).
                    shouldIncludeDetail = false;
                }

                return shouldIncludeDetail;
            }
        }

        /// <summary>
        /// Resolves directory from value provided.
        /// </summary>
        /// <param name="directoryKey">The directory property.</param>
        /// <param name="defaultDirectory">Funtion to retrieve the default when nothing is explicitly set.</param>
        /// <returns>An instance of the <see cref="DirectoryInfo"/> class.</returns>
        /// <exception cref="IOException">When any error moving the bits around.</exception>
        private static DirectoryInfo FetchDirectory(string directoryKey, Func<string> defaultDirectory)
        {
            try
            {
                var directory = ConfigurationManager.AppSettings[directoryKey];
                // An empty setting counts as unset, so the default supplier is consulted.
                if (string.IsNullOrEmpty(directory))
                {
                    var local = defaultDirectory();
                    if (string.IsNullOrEmpty(local))
                    {
                        Trace.TraceError("No configuration setting found for '{0}'.", directoryKey);
                        throw new ConfigurationErrorsException("No setting specified for directory key " + directoryKey);
                    }

                    directory = local;
                }

                Trace.TraceInformation("Found match '{0}': '{1}'.", directoryKey, directory);
                var location = new DirectoryInfo(directory);
                // Create does nothing for an existing directory, so the returned location exists
                // once this line succeeds.
                location.Create();

                return location;
            }
            catch (Exception e)
            {
                // Every failure, including the ConfigurationErrorsException above, is rethrown as
                // IOException. The key is in the message and the cause is the inner exception.
                throw new IOException("Error fetching settings directory:" + directoryKey, e);
            }
        }

        public static Guid AgentId
        {
            get
            {
                try
                {
                    // Read from the file, as the setter saves it (Mono's RefreshSection does not
                    // reload AppSettings). A missing key or a malformed value gives Guid.Empty.
                    return new Guid(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[AgentIdProperty].Value);
                }
                catch
                {
                    // Errors from opening the configuration file are also swallowed here and give
                    // Guid.Empty.
                    return Guid.Empty;
                }
            }
            set
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Any existing entry is removed first, so only the entry added next is saved for
                // the key.
                if (config.AppSettings.Settings[AgentIdProperty] != null)
                {
                    config.AppSettings.Settings.Remove(AgentIdProperty);
                }

                config.AppSettings.Settings.Add(AgentIdProperty, value.ToString());
                // Writes the change to the executable's configuration file, where the getter reads
                // it back.
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.SectionName);
            }
        }

        public static int MaxInMemoryReportSize
        {
            get
            {
                int result;
                if (!int.TryParse(ConfigurationManager.AppSettings[MemoryReportSizeProperty], out result))
                {
                    // Falls back to DefaultInMemoryReportSize, 10000, when the setting is missing
                    // or not an integer.
                    result = DefaultInMemoryReportSize;
                }

                return result;
            }
        }

        public static string ControllerMasterPath
        {
            // Returns null when the key is missing; no default is applied.
            get { return ConfigurationManager.AppSettings[ControllerMasterPathProperty]; }
        }

        public static IEnumerable<StrongName> CustomFullTrustAssemblies
        {
            get
            {
                var fullTrustAssembliesSetting = ConfigurationManager.AppSettings[FullTrustAssembliesPropery];
                // An empty or whitespace-only setting gives an empty sequence and nothing is
                // parsed.
                if (string.IsNullOrWhiteSpace(fullTrustAssembliesSetting))
                {
                    return Enumerable.Empty<StrongName>();
                }

                return fullTrustAssembliesSetting.Split('|')
                    .Select(assemblyStr =>
                    {
                        var items = assemblyStr.Split(',').Select(x => x.Trim()).ToArray();
                        // Fewer than three parts throws FormatException, and Version.Parse throws
                        // for an invalid version string.
                        if (items.Length < 3)
                            throw new FormatException("Unable to read assembly version or public key");
                        var assemblyName = items[0];
                        var assemblyVersion = Version.Parse(items[1]);
                        var byteKey = items[2].IfNotNull(hex => hex.ParseHex());
                        return new StrongName(new StrongNamePublicKeyBlob(byteKey), assemblyName, assemblyVersion);
                    })
                    .OnError(error => DiagContext.Runner.TraceWarning("Failed to read custom full trust assembly specification, error is: " + error.Message));
            }
        }

        public static int? MemoryLimit
        {
            get
            {
                int memoryLimit;
                // Only integers strictly between 0 and 100 are returned. For example, 75 gives 75,
                // while 0, 100 or text that is not an integer gives null.
                return int.TryParse(ConfigurationManager.AppSettings[MemoryLimitProperty], out memoryLimit) && memoryLimit > 0 && memoryLimit < 100
                    ? memoryLimit
                    : (int?)null;
            }
        }

    }

}
