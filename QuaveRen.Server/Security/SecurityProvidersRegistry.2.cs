/*
 * Finds the security provider factories in a folder of plug-in assemblies, lists them beside the
 * builtin provider, and builds the provider the configuration selects.
 * GetRegisteredProviderFactories rescans the folder on each call, and GetFactory and
 * GetProviderList both rely on it. Provider settings live in the configuration's All section under
 * keys of the form "<factory full name>$<setting name>". The selected factory's full name is kept
 * under the "ProviderFactory" key. ReadSettings joins each name a factory supports with its stored
 * value and with metadata read by reflection from the factory's properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Web;
using System.IO;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Extensibility.Contracts;
using QuaveRen.Server.Extensibility.Contracts.Diagnostics;
using QuaveRen.Server.Extensibility.Contracts.Security;
using TeslaDb.Common;
using ISecurityProvider = QuaveRen.Server.Extensibility.Contracts.Security.ISecurityProvider;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;

namespace QuaveRen.Server.Security
{
    public class SecurityProvidersRegistry : ISecurityProvidersRegistry
    {
        /// <summary>
        /// Key that stands for the builtin provider in the provider list and in the stored
        /// "ProviderFactory" value; both no key and this key mean that no custom provider is made.
        /// </summary>
        public const string BuiltinProviderKey = "$intrinsic";
        /// <summary>
        /// Prefix of stored setting names that ReadSettings adds for one provider even when its
        /// factory does not list them.
        /// </summary>
        public const string UserContextPrefix = "UserContext.";

        private const string ProviderPathSetting = "SecurityProvidersPath";
        private const string DefaultProvidersPath = @"..\SecurityProviders";
        private const string ConfigKeyProviderKey = "ProviderFactory";
        private const string BuiltinProviderName = "Default (builtin)";
        private const string PropertyKeyPropDelimiter = "$";

        /// <summary>
        /// Reads the configuration service on first use and keeps it; until the service returns a
        /// non-null value, each call asks the service again.
        /// </summary>
        private readonly Func<IConfiguration> _getConfig;
        private readonly Lazy<IDocumentEngine> _store;

        public SecurityProvidersRegistry(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            {
                IConfiguration cfg = null;
                _getConfig = () =>
                {
                    IConfiguration c = (cfg ?? serviceProvider.Get<IConfiguration>());
                    IConfiguration result = c;
                    cfg = c;
                    return result;
                };
            }

            // The document engine is fetched only when the first provider is created.
            _store = new Lazy<IDocumentEngine>(() => serviceProvider.Get<IDocumentEngine>());

            // The handler is static and subscribed on each construction; it answers every failed
            // assembly load in the app domain, not just this registry's.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveExtensibilityAssembly;
        }

        /// <summary>
        /// Answers a request for an Extensibility assembly with the first such assembly already
        /// loaded, so plug-ins built against another version bind to the one in the process.
        /// </summary>
        private static Assembly ResolveExtensibilityAssembly(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("QuaveRen.Server.Extensibility", StringComparison.InvariantCultureIgnoreCase))
            {
                var assemblyName = new AssemblyName(args.Name);
                var version = assemblyName.Version;
                var coreVersion = Assembly.GetExecutingAssembly().GetName().Version;

                // Find a suitable assembly. Because of this preemptive resolver, we cannot try to reload / reference inevitable other versions from hardcoded paths.
                var result = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.FullName.StartsWith("QuaveRen.Server.Extensibility", StringComparison.InvariantCultureIgnoreCase));

                // Version 0 requests are accepted against a version 1 core, whatever their minor
                // number.
                if (coreVersion.Major == 1 && version.Major == 0)
                {
                    // Result is null when no Extensibility assembly is loaded yet, so the load
                    // stays unresolved.
                    return result;
                }

                // Otherwise the requested version is accepted only when its major number is lower
                // than the core's, or equal with a minor number no higher; for example, a request for 1.2 against
                // core 1.3 is accepted, but 2.0 against 1.3 is not.
                if (version.Major < coreVersion.Major || (version.Major == coreVersion.Major && version.Minor <= coreVersion.Minor))
                {
                    return result;
                }
            }

            // Returning null lets the runtime go on with its own failure for any other assembly or
            // for versions refused above.
            return null;
        }
        #region [   ISecurityProvidersRegistry   ]

        public IEnumerable<Type> GetRegisteredProviderFactories()
        {
            // An empty or missing setting falls back to a SecurityProviders folder beside the site
            // root under ASP.NET, or beside the application base folder otherwise.
            var path = ConfigurationManager.AppSettings[ProviderPathSetting];
            if (string.IsNullOrEmpty(path))
            {
                DiagContext.ReportService.TraceInformation("Cannot locale '{0}' setting in .config file, defaulting to relative path '{1}'", ProviderPathSetting, DefaultProvidersPath);
                if (HttpContext.Current != null)
                {
                    path = Path.Combine(HttpContext.Current.Server.MapPath("~"), DefaultProvidersPath);
                }
                else
                {
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"../SecurityProviders");
                }
            }
            DiagContext.ReportService.TraceInformation("Reading custom provider assemblies from file system folder '{0}'", path);

            // Lists the folder, loads each .dll, and keeps concrete types that implement
            // ISecurityProviderFactory and have a public parameterless constructor, which
            // Activator.CreateInstance in GetFactory needs; each OnError traces the exceptions of
            // the stage before it.
            var assemblies = new[] { path }
                .SelectMany(s => Directory.GetFiles(path))
                .OnError(exception => DiagContext.ReportService.TraceError(exception.ToString()))
                .Where(p => ".dll".Equals(Path.GetExtension(p), StringComparison.OrdinalIgnoreCase))
                .Select(fullPath => Assembly.LoadFrom(fullPath))
                .OnError(exception => DiagContext.ReportService.TraceError(exception.ToString()))
                .SelectMany(assembly => assembly.GetTypes())
                .OnError(exception => DiagContext.ReportService.TraceError(exception.ToString()))
                .Where(type => typeof(ISecurityProviderFactory).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null);

            // Materialising once makes the scan, and its traces, happen once per call, and lets
            // the names be logged and the same list returned.
            var list = assemblies.ToList();

            DiagContext.ReportService.TraceInformation("Done reading custom provider factories '{0}'", string.Join(", ", list.Select(type => type.Name).ToArray()));

            return list;
        }

        public IEnumerable<KeyValuePair<string, string>> GetProviderList()
        {
            // The builtin entry always comes first, followed by one entry per factory keyed by its
            // full name, the same key GetFactory and CurrentProviderKey use.
            var builtin = new KeyValuePair<string, string>[] { new KeyValuePair<string, string>(BuiltinProviderKey, BuiltinProviderName) };

            return
                builtin.Concat(GetRegisteredProviderFactories().Select(factoryType => new KeyValuePair<string, string>(factoryType.FullName, GetDisplayName(factoryType))));
        }

        #region [   Helpers   ]

        private static T GetAttribute<T>(MemberInfo memberInfo) where T : class
        {
            // Inherited attributes count too; only the first found is used, and null means the
            // member has none.
            var customAttributes = (T[])memberInfo.GetCustomAttributes(typeof(T), true);

            return customAttributes.Length > 0 ? customAttributes[0] : null;
        }

        private static string GetDisplayName(MemberInfo memberInfo)
        {
            var displayNameAttribute = GetAttribute<DisplayNameAttribute>(memberInfo);
            if (displayNameAttribute == null || String.IsNullOrEmpty(displayNameAttribute.DisplayName))
            {
                return memberInfo.Name;
            }
            return displayNameAttribute.DisplayName;
        }

        private static string GetDescription(MemberInfo memberInfo)
        {
            var descriptionAttribute = GetAttribute<DescriptionAttribute>(memberInfo);
            if (descriptionAttribute == null || String.IsNullOrEmpty(descriptionAttribute.Description))
            {
                return "";
            }
            return descriptionAttribute.Description;
        }

        private static bool IsPassword(MemberInfo memberInfo)
        {
            var passwordAttribute = GetAttribute<PasswordPropertyTextAttribute>(memberInfo);
            if (passwordAttribute == null)
            {
                return false;
            }
            return passwordAttribute.Password;
        }

        /// <summary>
        /// A setting is typed bool only when its property has a public getter returning bool; a
        /// missing getter or any other type gives string.
        /// </summary>
        private static Type GetSettingType(PropertyInfo propertyInfo)
        {
            var getMethod = propertyInfo.GetGetMethod();
            if (getMethod == null)
            {
                return typeof(string);
            }

            if (getMethod.ReturnType != typeof(bool))
            {
                return typeof(string);
            }

            return typeof(bool);
        }

        public string CurrentProviderKey
        {
            get
            {
                string result;

                // A missing "ProviderFactory" entry reads as the builtin key.
                if (!_getConfig().Get(ConfigurationSection.All).TryGetValue(ConfigKeyProviderKey, out result))
                {
                    result = BuiltinProviderKey;
                }

                return result;
            }

            // A null provider key drops out of the key join, so this writes the bare
            // "ProviderFactory" key; setting null removes it.
            set { SaveSetting(null, ConfigKeyProviderKey, value); }
        }

        #endregion


        /// <summary>
        /// The default provider is always made; a custom provider, when one is selected and builds,
        /// is chained after it. A failure while building the custom provider is traced and leaves
        /// only the default.
        /// </summary>
        public ISecurityProvider CreateProvider()
        {
            ISecurityProvider core = new DefaultSecurityProvider(this._store.Value);
            ISecurityProvider custom = null;

            try
            {
                custom = this.CreateCustomProvider();
            }
            catch (Exception e)
            {
                DiagContext.ReportService.TraceError("Failed to instantiate custom security provider due to exception '{0}'", e);
            }

            return custom == null ? core : new SecurityProviderChain(core, custom);
        }


        public ISecurityProvider CreateCustomProvider()
        {
            var key = this.CurrentProviderKey;
            if (String.IsNullOrEmpty(key) || key == BuiltinProviderKey)
            {
                return null;
            }
            // Only the stored values reach the factory; display names, descriptions and types are
            // dropped.
            var settings = this.ReadSettings(key).ToDictionary(x => x.Key, x => x.Value.Value);

            return this.CreateCustomProvider(key, settings);
        }

        public ISecurityProvider CreateCustomProvider(string providerKey, IDictionary<string, string> providerSettings)
        {
            if (string.IsNullOrEmpty(providerKey) || providerKey == BuiltinProviderKey)
            {
                return null;
            }
            var factory = this.GetFactory(providerKey);

            // An unknown key, or a factory that could not be created, gives null and no custom
            // provider.
            return factory != null ? factory.Create(providerSettings) : null;
        }


        public IDictionary<string, Setting> ReadSettings(string providerKey)
        {
            var factory = this.GetFactory(providerKey);

            return ReadSettings(providerKey, factory);
        }

        public void SaveSetting(string providerKey, string settingName, string value)
        {
            // Empty parts are left out, e.g. provider "My.Factory" and setting "Server" give
            // "My.Factory$Server", while a null provider gives just "Server".
            var key = String.Join(PropertyKeyPropDelimiter, new[] { providerKey, settingName }.Where(s => !string.IsNullOrEmpty(s)).ToArray());

            var cfg = _getConfig().Get(ConfigurationSection.All);

            // Null removes the entry; when it is already absent nothing is written back.
            if (value == null)
            {
                if (!cfg.ContainsKey(key))
                {
                    return;
                }

                cfg.Remove(key);
            }
            else
            {
                cfg[key] = value;
            }

            // The whole section is written back; the cached configuration makes this the same
            // instance read above.
            _getConfig().Set(ConfigurationSection.All, cfg);
        }

        #region [   Helpers   ]

        private ISecurityProviderFactory GetFactory(string providerKey)
        {
            // Scans the folder again, and a new factory instance is made on each call.
            var result = GetRegisteredProviderFactories()
                .Where(x => x.FullName == providerKey)
                .Select(type => (ISecurityProviderFactory)Activator.CreateInstance(type))
                .OnError(exception => DiagContext.ReportService.TraceError("Failed to instantiate factory '{0}'.\r\n Exception '{1}'", providerKey, exception))
                .FirstOrDefault();

            if (result == null)
            {
                DiagContext.ReportService.TraceError("Failed to locate factory '{0}'", providerKey);
            }

            return result;
        }

        private IDictionary<string, Setting> ReadSettings(string providerKey, ISecurityProviderFactory factory)
        {
            // The builtin provider has no settings, so its key gives an empty dictionary.
            if (String.IsNullOrEmpty(providerKey) || providerKey == BuiltinProviderKey)
            {
                return new Dictionary<string, Setting>();
            }

            // Stored keys lose their provider prefix, e.g. "My.Factory$Server" becomes "Server".
            var currentSettings = this._getConfig()
                .Get(ConfigurationSection.All)
                .Where(pair => pair.Key.StartsWith(providerKey + PropertyKeyPropDelimiter))
                .ToDictionary(pair => pair.Key.Substring(providerKey.Length + PropertyKeyPropDelimiter.Length), pair => pair.Value);

            // Without a factory there are no supported setting names.
            IEnumerable<string> settingNames = factory != null ? factory.GetSupportedSettings() : new string[0];

            // Auto generated settings exposure, related to the test login button in config form, used to provide check box items.
            if (providerKey == "QuaveRen.Server.ActiveDirectorySecurityProvider.ActiveDirectorySecurityProviderFactory")
            {
                // Stored "UserContext." settings join the list for this provider so they come back
                // even though the factory does not name them.
                settingNames = settingNames.Concat(currentSettings.Keys.Where(x => x.StartsWith(UserContextPrefix))).ToArray();
            }

            // Setting names must be distinct, as ToDictionary throws on a duplicate key; a name
            // with no stored value gets an empty string.
            var settings = settingNames.ToDictionary(
                s => s, // Key
                name =>
                {
                    string settingValue;

                    if (!currentSettings.TryGetValue(name, out settingValue))
                    {
                        settingValue = String.Empty;
                    }
                    var settingDisplayName = GetSettingDisplayName(factory, name);
                    var settingDescription = GetSettingDescription(factory, name);
                    var settingIsPassword = GetSettingIsPassword(factory, name);

                    return new Setting(name, settingValue, settingDisplayName, settingDescription, settingIsPassword, GetSettingType(factory, name)); // Value
                });

            return settings;
        }

        #region [   ISecurityProviderFactory.GetSupportedSettings() handling   ]

        private static string GetSettingDisplayName(ISecurityProviderFactory factory, string name)
        {
            return GetSettingMetadata(factory, name, GetDisplayName, name);
        }

        private static string GetSettingDescription(ISecurityProviderFactory factory, string name)
        {
            return GetSettingMetadata(factory, name, GetDescription, String.Empty);
        }


        private static bool GetSettingIsPassword(ISecurityProviderFactory factory, string name)
        {
            return GetSettingMetadata(factory, name, IsPassword, false);
        }

        private static Type GetSettingType(ISecurityProviderFactory factory, string name)
        {
            return GetSettingMetadata(factory, name, GetSettingType, typeof(string));
        }

        /// <summary>
        /// Looks up a public instance or static property on the factory's type whose name equals
        /// the setting name with spaces removed, or whose display name equals the setting name,
        /// both ignoring case. For example, "Server Name" matches a property ServerName. With no
        /// match the given default is returned.
        /// </summary>
        private static TResult GetSettingMetadata<TResult>(ISecurityProviderFactory factory, string name, Func<PropertyInfo, TResult> selector, TResult defaultValue)
        {
            var properties = factory.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            var propertyInfo = properties.FirstOrDefault(x => String.Compare(x.Name, RemoveSpaces(name), StringComparison.InvariantCultureIgnoreCase) == 0
                                                              || String.Compare(GetDisplayName(x), name, StringComparison.InvariantCultureIgnoreCase) == 0);

            return propertyInfo != null ? selector(propertyInfo) : defaultValue;
        }

        private static string RemoveSpaces(string value)
        {
            return value.Replace(" ", "");
        }

        #endregion

        #endregion

        #endregion
    }
}
