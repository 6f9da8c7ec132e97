/*
 * Reads and writes per-section settings kept in a data source as one string per section, and
 * converts between that string and a name-to-value dictionary. Get and Set use the same two-level
 * format, with pairs joined by '=' and entries by ';'. Get answers the TemporaryResourceUrl
 * section from application settings and never from the data source, although Set writes any
 * section there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Controller.Data;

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
            if (section == ConfigurationSection.TemporaryResourceUrl)
            {
                return new Dictionary<string, string> { { "TemporaryResourceUrl", System.Configuration.ConfigurationManager.AppSettings["TemporaryResourceUrl"] } };
            }

            // Takes the Settings string of the first stored row whose Section matches. With no
            // matching row this is null, and the method returns an empty dictionary.
            string settingsAsString = _source.Query<Data.Configuration, string[]>(configurations => configurations.ToArray().Where(configuration => configuration.Section == section).Select(x => x.Settings).ToArray()).FirstOrDefault();
            Dictionary<string, string> settings = new Dictionary<string, string>();
            
            if (!string.IsNullOrEmpty(settingsAsString))
            {
                // An entry that splits into anything other than exactly one name and one value is
                // skipped, so it does not fail the whole read.
                var items = settingsAsString.SplitEscaped(';').Select(x => x.SplitEscaped('=')).Where(x => x.Count() == 2);
                foreach (var item in items)
                {
                    string name = item.First();
                    string value = item.Last();
                    // Add throws if the same name appears twice in the stored string.
                    settings.Add(name, value);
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

            byte sectionAsByte = (byte)section;
            string settingsAsString = settings.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');

            // An existing row for the section has its string replaced. Insert runs only when no
            // row matches.
            if (_source.Query<Data.Configuration, bool>(configurations => configurations.ToArray().Any(configuration => configuration.Section == section)))
            {
                _source.Update<Data.Configuration>(configuration => configuration.ConfigurationSection == sectionAsByte, configuration => configuration.Settings = settingsAsString); 
            }
            else
            {
                _source.Insert<Data.Configuration>(new[] { new Data.Configuration { Section = section, Settings = settingsAsString } });   
            }
        }
    }
}
