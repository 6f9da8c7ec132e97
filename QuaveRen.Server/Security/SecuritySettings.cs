/*
 * Reads three membership-related security values from app settings once, on first access to the
 * shared Instance. Absent values fall back to the hashed password format, an attempt window of 10
 * and 5 allowed invalid attempts.
 */
using System;
using System.Configuration;
using System.Web.Security;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Security
{
    internal class SecuritySettings
    {
        // App settings keys
        private const string PasswordFormatSettingKey = "Security.PasswordFormat";
        private const string PasswordAttemptWindowSettingKey = "Security.PasswordAttemptWindow";
        private const string MaxPasswordAttemptsSettingKey = "Security.MaxInvalidPasswordAttempts";

        /// <summary>
        /// Lazy makes construction thread-safe and run once, so later changes to app settings are
        /// not picked up.
        /// </summary>
        private static readonly Lazy<SecuritySettings> _instance = new Lazy<SecuritySettings>(() => new SecuritySettings());

        public static SecuritySettings Instance
        {
            get { return _instance.Value; }
        }

        private SecuritySettings()
        {
            this.PasswordFormat = GetSetting(PasswordFormatSettingKey, MembershipPasswordFormat.Hashed);
            this.PasswordAttemptWindow = GetSetting(PasswordAttemptWindowSettingKey, 10);
            this.MaxInvalidPasswordAttempts = GetSetting(MaxPasswordAttemptsSettingKey, 5);
        }

        public MembershipPasswordFormat PasswordFormat
        {
            get;
            private set;
        }

        /// <summary>
        /// This setter is public, so a change here affects every user of the shared instance.
        /// </summary>
        public int PasswordAttemptWindow
        {
            get;
            set;
        }

        public int MaxInvalidPasswordAttempts
        {
            get;
            set;
        }

        /// <summary>
        /// Enums parse by name ignoring case, so "clear" gives Clear; other types go through
        /// Convert.ChangeType. Empty or missing values return the default. Unparsable values also
        /// return the default after an error trace, so "abc" for the attempts limit gives 5.
        /// </summary>
        private static T GetSetting<T>(string key, T defaultValue)
        {
            var setting = ConfigurationManager.AppSettings[key];
            if (String.IsNullOrEmpty(setting))
            {
                return defaultValue;
            }
            try
            {
                if (typeof(T).IsEnum)
                {
                    return (T)Enum.Parse(typeof(T), setting, true);
                }
                return (T)Convert.ChangeType(setting, typeof(T));
            }
            catch (Exception)
            {
                DiagContext.Controller.TraceError("Failed to parse {0} setting", key);
                return defaultValue;
            }
        }
    }
}
