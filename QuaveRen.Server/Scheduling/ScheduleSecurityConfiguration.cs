/*
 * Holds the schedule security mode, reading it lazily from the Schedule configuration section and
 * writing it back with Apply. The getter loads the section at most once, parses the stored name
 * and caches the result. The setter only replaces the cached value, so a later Apply saves that
 * value.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Configuration;

namespace QuaveRen.Server.Scheduling
{
    public sealed class ScheduleSecurityConfiguration
    {
        private const string ScheduleSecuritySetting = "ScheduleSecurity";
        private readonly IConfiguration _configuration;

        private ScheduleSecurity? _security;
        
        private bool _isLoaded;
        private IDictionary<string, string> _settings;

        public ScheduleSecurityConfiguration(IConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            _configuration = configuration;
        }

        /// <summary>
        /// Loads the schedule settings from the configuration
        /// </summary>
        private void LoadState()
        {
            if (_isLoaded)
            {
                return;
            }
            // A missing section is treated as empty, so the getter falls back to the default
            // instead of failing.
            _settings = _configuration.Get(ConfigurationSection.Schedule) ?? new Dictionary<string, string>();
            _isLoaded = true;
        }

        public ScheduleSecurity Security
        {
            get
            {
                if (!_security.HasValue)
                {
                    LoadState();
                    string value;
                    _settings.TryGetValue(ScheduleSecuritySetting, out value);

                    // Enum.IsDefined matches member names exactly, so an empty, unknown or
                    // differently cased value such as a lowercase name yields UseReportResources
                    // rather than an exception from Enum.Parse.
                    _security = !string.IsNullOrEmpty(value) && Enum.IsDefined(typeof (ScheduleSecurity), value) ? 
                        (ScheduleSecurity)Enum.Parse(typeof(ScheduleSecurity), value) : 
                        ScheduleSecurity.UseReportResources;
                }
                return _security.Value;
            }
            set { _security = value; }
        }

        /// <summary>
        /// Saves the schedule settings to the configuration
        /// </summary>
        public void Apply()
        {
            _configuration.Set(ConfigurationSection.Schedule, new Dictionary<string, string>
            {
                { ScheduleSecuritySetting, this.Security.ToString() },
            });
        }
    }
}
