/*
 * Reads controller settings from the application's appSettings and connectionStrings sections
 * through ConfigurationManager, keeping each loaded value in a private static field. Values load
 * lazily on first read. The timeout and license expiration properties fall back to fixed defaults
 * when their value is missing or is not a valid TimeSpan.
 */
using System;
using System.Configuration;

namespace QuaveRen.Server.Controller
{
    /// <summary>
    /// Provides access to settings defined in the service configuration.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Prepended to every key except the storage one. For example, the execute timeout is read
        /// from "ControllerService.TaskExecuteTimeout".
        /// </summary>
        private const string Prefix = "ControllerService.";
        private const string IncludeExceptionDetailProperty = "IncludeExceptionDetail";
        private const string AgentConfigurationProperty = "AgentConfiguration";
        private const string CacheDefaultAbsoluteExpirationProperty = "CacheDefaultAbsoluteExpiration";
        private const string LicenseCacheExpirationProperty = "LicenseCacheExpiration";
        /// <summary>
        /// Read without the prefix. Its value is the name of a connectionStrings entry, not the
        /// connection string itself.
        /// </summary>
        private const string StorageConnectionStringProperty = "Settings.SidewinderConnection";
        private const string TaskValidateTimeoutProperty = "TaskValidateTimeout";
        private const string TaskExecuteTimeoutProperty = "TaskExecuteTimeout";

        private static bool _includeExceptionDetail;
        private static string _agentConfiguration;
        private static string _storageConnectionString;
        /// <summary>
        /// Null here means not yet loaded, which lets the getters tell an unread value from a
        /// stored one.
        /// </summary>
        private static TimeSpan? _cacheDefaultAbsoluteExpiration;
        private static TimeSpan? _licenseCacheExpiration;
        private static TimeSpan? _taskValidateTimeout;
        private static TimeSpan? _taskExecuteTimeout;

        /// <summary>
        /// Gets the flag indicating whether to include exception details in SOAP fault messages.
        /// </summary>
        public static bool IncludeExceptionDetail
        {
            get
            {
                // Parsed again on every read rather than cached. Missing or non-boolean text
                // yields false; bool.TryParse accepts "true" or "True".
                if (!bool.TryParse(ConfigurationManager.AppSettings[Prefix + IncludeExceptionDetailProperty], out _includeExceptionDetail))
                {
                    _includeExceptionDetail = false;
                }
                return _includeExceptionDetail;
            }
        }

        /// <summary>
        /// Gets the Agent configuration file path.
        /// </summary>
        public static string AgentConfiguration
        {
            get
            {
                // Only a non-empty value is kept. An absent key is looked up again on each read.
                if (string.IsNullOrEmpty(_agentConfiguration))
                {
                    _agentConfiguration = ConfigurationManager.AppSettings[Prefix + AgentConfigurationProperty];
                }
                return _agentConfiguration;
            }
        }

        /// <summary>
        /// Gets the Sidewinder connection string.
        /// </summary>
        public static string StorageConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(_storageConnectionString))
                {
                    var csName = ConfigurationManager.AppSettings[StorageConnectionStringProperty];
                    if (!string.IsNullOrEmpty(csName))
                    {
                        // The named entry must exist in connectionStrings, otherwise the indexer
                        // returns null and reading ConnectionString throws.
                        _storageConnectionString = ConfigurationManager.ConnectionStrings[csName].ConnectionString;
                    }
                }
                return _storageConnectionString;
            }
        }

        /// <summary>
        /// Gets the default absolute time expiration for cached objects.
        /// </summary>
        public static TimeSpan? CacheDefaultAbsoluteExpiration
        {
            get
            {
                TimeSpan value;
                // With no valid value the field stays null and parsing is retried on the next
                // read. There is no default here, so callers receive null.
                if (!_cacheDefaultAbsoluteExpiration.HasValue && TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + CacheDefaultAbsoluteExpirationProperty], out value))
                {
                    _cacheDefaultAbsoluteExpiration = value;
                }
                return _cacheDefaultAbsoluteExpiration;
            }
        }

        /// <summary>
        /// Gets the license cache expiration interval.
        /// </summary>
        public static TimeSpan LicenseCacheExpiration
        {
            get
            {
                if (!_licenseCacheExpiration.HasValue)
                {
                    TimeSpan value;
                    // The one-hour default is cached as well, so later reads reuse it. For
                    // example, "01:30:00" parses to 90 minutes, while "2" parses to two days.
                    _licenseCacheExpiration = TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + LicenseCacheExpirationProperty], out value) ? value : TimeSpan.FromHours(1);
                }
                return _licenseCacheExpiration.Value;
            }
        }

        /// <summary>
        /// Gets the timeout for task validation.
        /// </summary>
        public static TimeSpan TaskValidateTimeout
        {
            get
            {
                if (!_taskValidateTimeout.HasValue)
                {
                    TimeSpan value;
                    // Defaults to one minute when the setting is missing or invalid, and the
                    // result is cached after the first read.
                    _taskValidateTimeout = TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + TaskValidateTimeoutProperty], out value) ? value : TimeSpan.FromMinutes(1);
                }
                return _taskValidateTimeout.Value;
            }
        }

        /// <summary>
        /// Gets the timeout for task execution.
        /// </summary>
        public static TimeSpan TaskExecuteTimeout
        {
            get
            {
                if (!_taskExecuteTimeout.HasValue)
                {
                    TimeSpan value;
                    // Defaults to one hour, the same fallback as the license cache expiration.
                    _taskExecuteTimeout = TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + TaskExecuteTimeoutProperty], out value) ? value : TimeSpan.FromHours(1);
                }
                return _taskExecuteTimeout.Value;
            }
        }
    }
}
