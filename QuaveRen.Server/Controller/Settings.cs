/*
 * Reads controller settings from the application's config file. Most keys are "ControllerService."
 * plus a property name. Getters differ in caching: some reread on every call, some cache a
 * non-empty value, and the TimeSpan ones cache their first result with a default. Missing or
 * unparsable values fall back to false, null or a fixed default, depending on the property.
 */
using System;
using System.Configuration;

namespace QuaveRen.Server.Controller
{
    internal static class Settings
    {
        /// <summary>
        /// Added in front of each property name except the storage and memory-limit keys, which are
        /// full keys.
        /// </summary>
        private const string Prefix = "ControllerService.";

        private const string IncludeExceptionDetailProperty = "IncludeExceptionDetail";
        private const string AgentConfigurationProperty = "AgentConfiguration";
        private const string CacheDefaultAbsoluteExpirationProperty = "CacheDefaultAbsoluteExpiration";
        private const string LicenseCacheExpirationProperty = "LicenseCacheExpiration";
        /// <summary>
        /// Not prefixed. ReportServer.Start reads this same key directly.
        /// </summary>
        private const string StorageConnectionStringProperty = "Settings.SidewinderConnection";
        private const string TaskValidateTimeoutProperty = "TaskValidateTimeout";
        private const string TaskExecuteTimeoutProperty = "TaskExecuteTimeout";

        private static bool _includeExceptionDetail;
        private static string _agentConfiguration;
        private static string _storageConnectionString;
        private static TimeSpan? _cacheDefaultAbsoluteExpiration;
        private static TimeSpan? _licenseCacheExpiration;
        private static TimeSpan? _taskValidateTimeout;
        private static TimeSpan? _taskExecuteTimeout;

        public static bool IncludeExceptionDetail
        {
            get
            {
                // Reread on every call; a missing or non-boolean value gives false.
                if (!bool.TryParse(ConfigurationManager.AppSettings[Prefix + IncludeExceptionDetailProperty], out _includeExceptionDetail))
                    _includeExceptionDetail = false;

                return _includeExceptionDetail;
            }
        }

        public static string AgentConfiguration
        {
            get
            {
                // Cached once non-empty; a missing key returns null and is looked up again next
                // time.
                if (string.IsNullOrEmpty(_agentConfiguration))
                {
                    _agentConfiguration = ConfigurationManager.AppSettings[Prefix + AgentConfigurationProperty];
                }
                return _agentConfiguration;
            }
        }
        public static string StorageConnectionString
        {
            get
            {
                // The app setting names a connection string. An unknown name makes the lookup
                // return null and throws. An empty setting leaves the value null so it is retried
                // later.
                if (string.IsNullOrEmpty(_storageConnectionString))
                {
                    var dbConfigSetting = ConfigurationManager.AppSettings[StorageConnectionStringProperty];
                    if (!string.IsNullOrEmpty(dbConfigSetting))
                        _storageConnectionString = ConfigurationManager.ConnectionStrings[dbConfigSetting].ConnectionString;
                }
                return _storageConnectionString;
            }
        }

        public static TimeSpan? CacheDefaultAbsoluteExpiration
        {
            get
            {
                TimeSpan expiration;
                // Stays null, and is retried on the next read, until a parsable value is found;
                // there is no default.
                if (!_cacheDefaultAbsoluteExpiration.HasValue && TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + CacheDefaultAbsoluteExpirationProperty], out expiration))
                    _cacheDefaultAbsoluteExpiration = expiration;

                return _cacheDefaultAbsoluteExpiration;
            }
        }

        public static TimeSpan LicenseCacheExpiration
        {
            get
            {
                // Read once; "00:30:00" gives 30 minutes, and a missing or bad value gives one
                // hour.
                if (_licenseCacheExpiration == null)
                {
                    TimeSpan expiration;
                    _licenseCacheExpiration = TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + LicenseCacheExpirationProperty], out expiration)
                        ? expiration
                        : TimeSpan.FromHours(1);
                }

                return _licenseCacheExpiration.Value;
            }
        }

        public static TimeSpan TaskValidateTimeout
        {
            get
            {
                // Read once, defaulting to one minute.
                if (_taskValidateTimeout == null)
                {
                    TimeSpan timeout;
                    _taskValidateTimeout = TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + TaskValidateTimeoutProperty], out timeout)
                        ? timeout
                        : TimeSpan.FromMinutes(1);
                }

                return _taskValidateTimeout.Value;
            }
        }

        public static TimeSpan TaskExecuteTimeout
        {
            get
            {
                // Read once, defaulting to one hour.
                if (_taskExecuteTimeout == null)
                {
                    TimeSpan timeout;
                    _taskExecuteTimeout = TimeSpan.TryParse(ConfigurationManager.AppSettings[Prefix + TaskExecuteTimeoutProperty], out timeout)
                        ? timeout
                        : TimeSpan.FromHours(1);
                }

                return _taskExecuteTimeout.Value;
            }
        }

        private const string ActivationAddressProperty = "ActivationAddress";

        /// <summary>
        /// The activation site's address, with {0} for the serial key and {1} for the
        /// authentication number.
        /// </summary>
        public static string ActivationAddress
        {
            // Reread on every call and returns null when the key is absent.
            get { return ConfigurationManager.AppSettings[Prefix + ActivationAddressProperty]; }
        }

        /// <summary>
        /// The prefix is already part of this constant.
        /// </summary>
        private const string MemoryLimitProperty = "ControllerService.MemoryLimit";
        public static int? MemoryLimit
        {
            get
            {
                int limit;
                // Only values from 1 to 99 are accepted; "50" gives 50, while "0", "100" or a
                // non-number gives null.
                if (int.TryParse(ConfigurationManager.AppSettings[MemoryLimitProperty], out limit)
                    && limit > 0 && limit < 100)
                    return limit;
                return null;
            }
        }
    }
}
