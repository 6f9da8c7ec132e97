using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Policy;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.Server.Diagnostics;
using Encoding = System.Text.Encoding;

using System.Linq;

namespace QuaveRen.Server.Runner.Resources
{
    static class Settings
	{
		private const string Prefix = "RunnerService.";
		
		/// <summary>
		/// Gets path to folder for storage of cached files
		/// </summary>
		private const string CacheDirectoryProperty = Prefix + "CacheDirectory";
		
		/// <summary>
		/// Gets path to folder for storage of assemblies
		/// </summary>
		private const string AssemblyDirectoryProperty = Prefix + "AssemblyDirectory";
		
		/// <summary>
		/// Property to indicate whether or not exception data should be included in results
		/// </summary>
		private const string IncludeExceptionDetailProperty = Prefix + "IncludeExceptionDetail";

        /// <summary>
        /// Time in minutes to keep temporary reports
        /// </summary>
        private const string ExperationPeriod = Prefix + "TemporaryExpiration";

        /// <summary>
		/// Property that contains agent Id
		/// </summary>
		private const string AgentIdProperty = Prefix + "AgentId";

		/// <summary>
		/// Property that determines max number of pages in preview report stored in memory
		/// </summary>
		private const string MemoryReportSizeProperty = Prefix + "MaxInMemoryReportSize";

        /// <summary>
        /// Custom property to add strong-named Crypto Commons assembly to the list of trusted
        /// for execution for enabling exports for FIPS-compliant server security.
        /// </summary>
        private const string FullTrustAssembliesPropery = Prefix + "FullTrustAssemblies";

        /// <summary>
        /// Property that points to controller master path
        /// </summary>
        private const string ControllerMasterPathProperty = Prefix + "ControllerMasterPath";

        /// <summary>
        /// Property that sets the maximal memory limit
        /// </summary>
        private const string MemoryLimitProperty = Prefix + "MemoryLimit";

        //Constant for max number of pages stored in memory by default
        private const int DefaultInMemoryReportSize = 10000;

        private static readonly object _syncRoot = new object();

        private static volatile DirectoryInfo _cacheDirectory;

        private static volatile DirectoryInfo _assemblyDirectory;

        static Settings()
        {
            // The sandbox config directory is fixed to the working directory at first use of
            // Settings and never changes afterwards.
            SandboxConfigFilesDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());
        }

		public static int TemporaryExpiration
		{
			get
			{
				int expirationPeriod;
				// Missing or non-numeric values fall back to 30 minutes; zero and negative values
				// pass through unchanged.
				if (!int.TryParse(ConfigurationManager.AppSettings[ExperationPeriod], out expirationPeriod)) // min
					expirationPeriod = 30;
				return expirationPeriod;
			}
		}

        /// <summary>
        /// Gets the directory where cache files are stored
        /// </summary>
        public static DirectoryInfo CacheDirectory
        {
            get
            {
                // Double-checked locking on a volatile field makes the directory resolved and
                // created at most once per process. A failure leaves the field null, so the next
                // access tries again.
                if (_cacheDirectory == null)
                {
                    lock (_syncRoot)
                    {
                        if (_cacheDirectory == null)
                        {
							_cacheDirectory = FetchDirectory(CacheDirectoryProperty, () => "Cache");
                        }
                    }
                }
                return _cacheDirectory;
            }
        }

        public static DirectoryInfo SandboxConfigFilesDirectory { get; private set; }

        /// <summary>
        /// Gets the directory where assemblies are stored
        /// </summary>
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
							_assemblyDirectory = FetchDirectory(AssemblyDirectoryProperty, () =>
							{
								// The default is an "assembly" folder beside the executing
								// assembly; for example, a binary in C:\runner gives
								// C:\runner\assembly.
								var codebase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
								return Path.Combine(codebase, "assembly");
							});
                        }
                    }
                }
                return _assemblyDirectory;
            }
        }

		public static bool IncludeExceptionDetail
		{
			get
			{
				bool result;
				// Any unparsable or missing value means exception detail is excluded.
				if (!bool.TryParse(ConfigurationManager.AppSettings[IncludeExceptionDetailProperty], out result))
					result = false;
				return result;
			}
		}

		/// <summary>
		/// Creates or retains the configured directory
		/// </summary>
		/// <exception cref="System.Configuration.ConfigurationErrorsException" />
		/// <exception cref="System.IO.IOException" />
		private static DirectoryInfo FetchDirectory(string directoryKey, Func<string> defaultDirectory)
		{
            try
            {
	            string directory;
	            directory = ConfigurationManager.AppSettings[directoryKey];
                // A missing or empty setting uses the default, and a null or empty default throws.
                // Every exception, including that configuration error, reaches callers wrapped in
                // an IOException.
                if (string.IsNullOrEmpty(directory))
                {
                    var defaultCacheDirectory = defaultDirectory();
                    if (string.IsNullOrEmpty(defaultCacheDirectory))
                    {
                        Trace.TraceError(string.Format("No configuration setting found for '{0}'.", directoryKey));
                        throw new ConfigurationErrorsException("No setting specified for directory key " + directoryKey);
                    }
                    directory = defaultCacheDirectory;
                }
				Trace.TraceInformation(string.Format("Found match '{0}': '{1}'.", directoryKey, directory));
                var cacheDirectoryObj = new DirectoryInfo(directory);
                // Create does nothing when the directory already exists, so repeated calls are
                // harmless.
                cacheDirectoryObj.Create();
                return cacheDirectoryObj;
            }
            catch (Exception e)
            {
                throw new IOException("Error fetching settings directory:" + directoryKey, e);
            }
        }

		/// <summary>
		/// Gets/sets the agent ID stored in configuration
		/// </summary>
		public static Guid AgentId
		{
			get
			{
				try
				{
					// A missing or malformed id yields Guid.Empty instead of throwing.
					return new Guid(ConfigurationManager.AppSettings[AgentIdProperty]);
				}
				catch
				{
					return Guid.Empty;
				}
			}
			set
			{
				// The setter writes to the executable's config file and refreshes the section, so
				// the next read of AgentId sees the new value without a restart.
				var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				if (config.AppSettings.Settings[AgentIdProperty] != null)
					config.AppSettings.Settings.Remove(AgentIdProperty);
				config.AppSettings.Settings.Add(AgentIdProperty, value.ToString());
				config.Save(ConfigurationSaveMode.Modified);
				ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.SectionName);
			}
		}

		public static int MaxInMemoryReportSize
		{
			get
			{
				int rval;
				// Unparsable values fall back to 10000 pages; zero and negative values are not
				// rejected.
				if(!int.TryParse(ConfigurationManager.AppSettings[MemoryReportSizeProperty], out rval))
					rval = DefaultInMemoryReportSize;
				return rval;
			}
		}

        public static string ControllerMasterPath
        {
            get
            {
                return ConfigurationManager.AppSettings[ControllerMasterPathProperty];
            }
        }

        /// <summary>
        /// Provides a collection of strong names of assemblies that must be executed in full trust in runner sandboxes. 
        /// </summary>
        /// <remarks>
        /// This information read from the app.config file
        /// </remarks>
        public static IEnumerable<StrongName> CustomFullTrustAssemblies
        {
            get
            {
                var assemblies = ConfigurationManager.AppSettings[FullTrustAssembliesPropery];

                if (string.IsNullOrWhiteSpace(assemblies))
                    return Enumerable.Empty<StrongName>();

                //Read list of assemblies
                var assemblyStrs = assemblies.Split('|');

                //Allow read errors, log them, and proceed with read the next item in the list
                var strongNames = EnumerableExtensions.OnError(
                    assemblyStrs.Select(assemblyStr =>{

                            var strong = assemblyStr.Split(',');
                            var trimmed = strong.Select(x => x.Trim()).ToArray();

                            //validate the array of items
                            if (trimmed.Length < 3)
                                throw new FormatException("Unable to read assembly version or public key");

                            //parse components of a strong name according to this guidance:
                            //http://msdn.microsoft.com/en-us/library/4y3aztye%28v=vs.110%29.aspx
                            var nameStr = trimmed[0];
                            var versionStr = Version.Parse(trimmed[1]);
                            var key = new StrongNamePublicKeyBlob(trimmed[2].IfNotNull(hex => hex.ParseHex()));

                            return new StrongName(key, nameStr, versionStr);
                        }
                ),
                
                    error =>
					{
                        DiagContext.Runner.TraceWarning("Failed to read custom full trust assembly specification, error is: " + error.Message);
                    }
                );
                return strongNames;
            }
        }

        /// <summary>
        /// Provides an optional setting limiting total memory of server environment
        /// </summary>
        /// <remarks>
        /// Limit is checked before starting a new runner.
        /// The setting is read from the app.config file.
        /// </remarks>
        public static int? MemoryLimit
        {
            get
            {
                int value;
                // Only values from 1 to 99 are returned. Missing, non-numeric or out-of-range
                // values all mean no limit; for example, 0 and 150 both give null.
                if (!int.TryParse(ConfigurationManager.AppSettings[MemoryLimitProperty], out value))
                    return null;

                if (value <= 0)
                    return null;

                //[1..99] are allowed values
                if (value >= 100)
                    return null;

                return value;
            }
        }
	}
}
