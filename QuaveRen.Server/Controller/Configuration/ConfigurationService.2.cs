/*
 * Reads and writes key/value settings per section, storing each section as one serialized string
 * in a Data.Configuration row. Set joins pairs as key=value separated by ';' with
 * SerializationExtension.JoinEscaped, and Get splits them back with SplitEscaped. The
 * AgentsProperties section is answered from the application's config file instead of the data
 * source.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Controller.Data;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;

namespace QuaveRen.Server.Controller.Configuration
{
    internal class ConfigurationService : IConfiguration
    {
        private readonly IDataSource _source;

        public ConfigurationService(IDataSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            _source = source;
        }

        public IDictionary<string, string> Get(ConfigurationSection section)
        {
            // For AgentsProperties no stored row is read; the result comes only from the
            // Agent.MemoryLimit app setting.
            if (section == ConfigurationSection.AgentsProperties)
            {
                return GetAgentSettings();
            }

            // Takes the Settings of the first row for the section, or null when none exists, which
            // yields an empty dictionary.
            var serializedSettings = _source.Query(
                configurations => configurations.ToArray()
                                                .Where(configuration => configuration.Section == section)
                                                .Select(x => x.Settings)
                                                .ToArray()).FirstOrDefault();

            var settings = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(serializedSettings))
            {
                // Example: "a=1;b=2;c" gives {a: 1, b: 2}, and "c" splits into one part and is
                // skipped. A repeated key makes Dictionary.Add throw ArgumentException.
                foreach (var item in serializedSettings.SplitEscaped(';')
                                                       .Select(x => x.SplitEscaped('='))
                                                       .Where(x => x.Count() == 2))
                {
                    var key = item.First();
                    var value = item.Last();
                    settings.Add(key, value);
                }
            }
            return settings;
        }

        public void Set(ConfigurationSection section, IDictionary<string, string> settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            var sectionAsByte = (byte)section;
            var settingsAsString =
                SerializationExtension.JoinEscaped(
                    settings.Select(x => SerializationExtension.JoinEscaped(new[] {x.Key, x.Value}, '=')), ';');
            // Updates the row if one exists for the section, otherwise inserts one; the update
            // matches on the section's byte value computed above.
            if (_source.Query(configurations => configurations.ToArray()
                                                               .Any(configuration => configuration.Section == section)))
            {
                _source.Update<Data.Configuration>(configuration => configuration.ConfigurationSection == sectionAsByte,
                                                   configuration => configuration.Settings = settingsAsString);
            }
            else
            {
                _source.Insert(new Data.Configuration
                               {
                                   Section = section,
                                   Settings = settingsAsString
                               });
            }
        }

        private static IDictionary<string, string> GetAgentSettings()
        {
            var result = new Dictionary<string, string>();
            // MemoryLimit is added only when the setting yields a valid value, so the dictionary
            // may be empty.
            var memoryLimit = AgentMemoryLimit;
            if (memoryLimit != null)
            {
                result.Add("MemoryLimit", memoryLimit.Value.ToString());
            }
            return result;
        }

        private static int? AgentMemoryLimit
        {
            get
            {
                int limit;
                // Accepts only whole numbers from 1 to 99: "50" gives 50, while "100", "0", a
                // missing key or non-numeric text give null.
                if (int.TryParse(
                    ConfigurationManager.AppSettings["Agent.MemoryLimit"],
                    out limit) && limit > 0 && limit < 100)
                    return limit;
                return null;
            }
        }
    }
}
