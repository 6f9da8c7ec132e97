/*
 * Upgrades an existing controller database to schema version 6 when the database is opened. After
 * DatabaseScripts.EnsureCreated is called for ControllerData, it reads the single version row; if
 * that row is older than 6 it rewrites the Web configuration section with IsWebDesignerDisabled
 * set to True and replaces the version row with 6, all in one SaveChanges. With no version row
 * nothing changes.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;
using QuaveRen.Server.Configuration;

namespace QuaveRen.Server.Controller.Data
{
    public class ControllerDbInitializer : IDatabaseInitializer<ControllerDataContext>
    {
        private const int BaseDbVersion = 6;
        private const string IsWebDesignerDisabledKey = "IsWebDesignerDisabled";

        public void InitializeDatabase(ControllerDataContext context)
        {
            DatabaseScripts.EnsureCreated(context, "ControllerData");
            // SingleOrDefault throws if the table has more than one row, so the version table must
            // hold zero or one row.
            var existingDbVersion = context.DbVersions.SingleOrDefault();

            if (existingDbVersion != null && existingDbVersion.Version < BaseDbVersion)
            {
                var currentWeb = context.Configuration.FirstOrDefault(x => (int)x.ConfigurationSection == (int)ConfigurationSection.Web);
                var webConfigValue = new Dictionary<string, string>();
                if (currentWeb != null)
                {
                    var settings =  currentWeb.Settings;
                    if (!string.IsNullOrEmpty(settings))
                    {
                        webConfigValue = ParseSettings(settings);
                        if (webConfigValue.ContainsKey(IsWebDesignerDisabledKey))
                        {
                            webConfigValue[IsWebDesignerDisabledKey] = "True";
                        }
                        else
                        {
                            webConfigValue.Add(IsWebDesignerDisabledKey, "True");
                        }
                    }
                    else
                    {
                        webConfigValue.Add(IsWebDesignerDisabledKey, "True");
                    }

                    // The old row is removed and a new one added rather than edited in place; both
                    // changes are saved together at the end.
                    context.Configuration.Remove(currentWeb);
                }
                else
                {
                    webConfigValue.Add(IsWebDesignerDisabledKey, "True");
                }

                context.Configuration.Add(new Configuration {ConfigurationSection = (byte)ConfigurationSection.Web, Settings =  DictionaryToSettings(webConfigValue)});

                // Version is the key of its table, so the row is replaced instead of having its
                // key changed.
                context.DbVersions.Remove(existingDbVersion);
                context.DbVersions.Add(new ControllerDbVersion { Version = BaseDbVersion });
                context.SaveChanges();
            }
        }
    
        static string DictionaryToSettings(Dictionary<string, string> dictionary)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in dictionary)
            {
                // Each pair becomes name=value followed by a semicolon, so {Port: 80,
                // IsWebDesignerDisabled: True} becomes Port=80;IsWebDesignerDisabled=True; with a
                // trailing separator.
                sb.AppendFormat("{0}={1};", kvp.Key, kvp.Value);
            }
            return sb.ToString();
        }
    
        static Dictionary<string, string> ParseSettings(string siteSettings)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();

            // Segments that do not split into exactly a name and a value are dropped.
            var pairs = siteSettings.SplitEscaped(';')
                .Select(x => x.SplitEscaped('='))
                .Where(x => x.Count() == 2);

            foreach (var x in pairs)
            {
                var name = x.First();
                var value = x.Last();
                // Add throws if the same name appears twice in the stored settings.
                settings.Add(name, value);
            }

            return settings;
        }

    }
}
