/*
 * Reads server settings from the application configuration: the storage endpoint and a REST
 * endpoint derived from it, editor autosave and user-context options, the security connection
 * string, the logs directory, the password recovery page and the theme URL. The endpoint and
 * editor values are read again on every access. The last four values are cached in volatile static
 * fields after the first non-null read, each filled under one shared lock with a check before and
 * after taking it. The logs directory comes from FetchDirectory, which maps relative paths against
 * the current web request and creates the folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Management
{
	internal static class Settings
	{
		/// <summary>
		/// FetchDirectory searches the key for this prefix when a directory setting is missing.
		/// </summary>
		private const string SettingsPrefix = "Settings.";
		private const string SecurityConnectionSetting = "Settings.SecurityConnection";
		private const string LogDirectorySetting = "Settings.LogsDirectory";
		private const string PasswordRecoveryPageSetting = "PasswordRecoveryPage";
		private const string ThemeUrlSetting = "ThemeUrl";

		private static volatile ConnectionStringSettings _securityConnection;
		private static volatile DirectoryInfo _logsDirectory;
		private static volatile string _passwordRecoveryPage;
		private static volatile string _themeUrl;

		private static readonly object _syncRoot = new object();

		public static string StoreEndpoint
		{
			get
			{
				// A missing or empty "storage" connection string falls back to the local default
				// endpoint below.
				var tempSecurityConnection = ConfigurationManager.ConnectionStrings["storage"];
				if(tempSecurityConnection == null || string.IsNullOrEmpty(tempSecurityConnection.ConnectionString))
					return "http://localhost:42011/api/";

				return tempSecurityConnection.ConnectionString;
			}
		}

        public static string AutosaveTimeout
        {
            get
            {
                // The value is returned as a string, and the default "180" applies only when the
                // key is absent.
                return ConfigurationManager.AppSettings["ModelEditor.AutosaveTimeout"] ?? "180";
            }
        }

        public static bool UseUserContext
        {
            get
            {
                bool res;
                // A missing or unparsable value yields false.
                if (!bool.TryParse(ConfigurationManager.AppSettings["ModelEditor.UseUserContext"], out res))
                    res = false;
                return res;
            }
        }

		/// <summary>
		/// Rest endpoint is generated from the storage endpoint by removing the trailing '/api', if exists.
		/// </summary>
		public static string RestEndpoint
		{
			get
			{
				var endpoint = StoreEndpoint.TrimEnd('/');
				if(endpoint.EndsWith("api", StringComparison.OrdinalIgnoreCase))
					endpoint = endpoint.Substring(0, endpoint.Length - 4);
				return endpoint;
			}
		}

		public static ConnectionStringSettings SecurityConnection
		{
			get
			{
				// The outer check skips the lock once a value is cached, and the inner one stops a
				// thread that waited on the lock from reading again. A missing setting leaves the
				// field null, so later reads take the lock and consult configuration again.
				if (_securityConnection == null)
				{
					lock(_syncRoot)
					{
						if(_securityConnection == null)
						{
							// The app setting holds the name of a connection string, and an empty
							// name leaves the result null.
							var connectionName = ConfigurationManager.AppSettings[SecurityConnectionSetting];
							if(!string.IsNullOrEmpty(connectionName))
								_securityConnection = ConfigurationManager.ConnectionStrings[connectionName];
						}
					}
				}
				return _securityConnection;
			}
		}

		public static DirectoryInfo LogsDirectory
		{
			get
			{
				if (_logsDirectory == null)
				{
					lock(_syncRoot)
					{
						if(_logsDirectory == null)
						{
							_logsDirectory = FetchDirectory(LogDirectorySetting);
						}
					}
				}
				return _logsDirectory;
			}
		}

		public static string PasswordRecoveryPage
		{
			get
			{
				if (_passwordRecoveryPage == null)
				{
					lock(_syncRoot)
					{
						if(_passwordRecoveryPage == null)
						{
							_passwordRecoveryPage = ConfigurationManager.AppSettings[PasswordRecoveryPageSetting];
						}
					}
				}
				return _passwordRecoveryPage;
			}
		}

		public static string ThemeUrl
		{
			get
			{
				if (_themeUrl == null)
				{
					lock(_syncRoot)
					{
						if(_themeUrl == null)
						{
							_themeUrl = ConfigurationManager.AppSettings[ThemeUrlSetting];
						}
					}
				}
				return _themeUrl;
			}
		}

		private static DirectoryInfo FetchDirectory(string directoryKey)
		{
			try
			{
				string settings = ConfigurationManager.AppSettings[directoryKey];
				if(string.IsNullOrEmpty(settings))
				{
					DiagContext.Designer.TraceError("No configuration setting found for '{0}'.", directoryKey);
					// With "Settings.LogsDirectory" the prefix sits at index 0, so the whole key
					// becomes the relative fallback path.
					settings = directoryKey.Substring(Math.Max(directoryKey.IndexOf(SettingsPrefix), 0));
				}

				// A relative path needs a current request to map against the web application root,
				// and outside a request it raises a configuration error.
				if(!Path.IsPathRooted(settings))
				{
					HttpContext context = HttpContext.Current;
					if(context != null && context.Server != null)
					{
						settings = context.Server.MapPath(settings);
					}
					else
						throw new ConfigurationErrorsException("No setting specified for directory key " + directoryKey);
				}

				var result = new DirectoryInfo(settings);
				// Create leaves an existing folder as it is.
				result.Create();

				DiagContext.Designer.TraceVerbose("The folder for the {0} key is located in '{1}'.", directoryKey, result.FullName);
				return result;
			}
			catch (Exception ex)
			{
				// Every failure, including the configuration error above, reaches callers as an
				// IOException that keeps the cause as its inner exception.
				throw new IOException("Error fetching settings directory:" + directoryKey, ex);
			}
		}
	}
}
