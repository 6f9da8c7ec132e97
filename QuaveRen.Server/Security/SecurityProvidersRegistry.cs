/*
 * Finds security provider factories by loading each .dll in a provider folder and keeping the
 * usable ISecurityProviderFactory types, then builds the active provider from configuration. The
 * selected factory's full type name and its settings live in the SecurityProvider configuration
 * section, with settings keyed as providerKey$settingName. CreateProvider always builds the
 * built-in default provider. When a custom factory is selected and yields a provider, the default
 * is chained first and the custom one second. Setting metadata comes from attributes on matching
 * factory properties.
 */
using System;
using System.IO;
using System.Web;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using TeslaDb.Common;
using System.ComponentModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;

namespace QuaveRen.Server.Security
{
    /// <summary>
    /// This class serves as a registry - and instance generator - for security provider factories.
    /// The registry is backed by a directory that it reads assemblies from.
    /// </summary>
    public class SecurityProvidersRegistry : ISecurityProvidersRegistry
    {
        /// <summary>
        /// Selecting this key, or leaving the key unset, means no custom provider is created.
        /// </summary>
        public const string BuiltinProviderKey = "$intrinsic";

        public const string UserContextPrefix = "UserContext.";

        private const string ProviderPathSetting = "SecurityProvidersPath";
        private static readonly string DefaultProvidersPath = Path.Combine("..", "SecurityProviders");

        private const string ConfigKeyProviderKey = "ProviderFactory";

        private const string BuiltinProviderName = "Default (builtin)";

        private const string PropertyKeyPropDelimiter = "$";

        private readonly Func<IConfiguration> _getConfig;
        
        private readonly Lazy<IDocumentEngine> _store;

        public SecurityProvidersRegistry(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null) throw new ArgumentNullException("serviceProvider");
            IConfiguration config = null;
            // Configuration is fetched on first use and kept in the captured local. A null result
            // is fetched again on the next call.
            _getConfig = () => config ?? (config = serviceProvider.Get<IConfiguration>());
            _store = new Lazy<IDocumentEngine>(() => serviceProvider.Get<IDocumentEngine>());
            // Lets provider assemblies built against another version of the extensibility library
            // bind to one already loaded in this domain.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveExtensibilityAssembly;
        }

        /// <summary>
        /// The requested version is compared with the executing assembly's version. When running
        /// 2.3, a request for 2.1 or 1.9 is answered, while a request for 2.5 or 3.0 returns null
        /// so normal binding proceeds. A 0.x request is also answered when running 1.x. The answer
        /// is the first loaded assembly whose full name starts with the prefix, or null if none is
        /// loaded.
        /// </summary>
        private static Assembly ResolveExtensibilityAssembly(object sender, ResolveEventArgs args)
        {
            // Whenever any assembly is loaded - that references the extensibility library
            // - Load the latest version of the Extensibility library loaded in current domain
            // So that we dont run into class not found problems

            if (args.Name.StartsWith("QuaveRen.Server.Extensibility", StringComparison.InvariantCultureIgnoreCase))
            {
                // We are resolving the assembly, find the latest version in the current domain
                var argsAssemblyName = new AssemblyName(args.Name);
                var argsVersion = argsAssemblyName.Version;
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                var latestExtensibilityAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(assembly => assembly.FullName.StartsWith("QuaveRen.Server.Extensibility", StringComparison.InvariantCultureIgnoreCase));

                // V1 Providers create assemblies with version 0.x Never use them
                if (currentVersion.Major == 1 && argsVersion.Major == 0)
                {
                    return latestExtensibilityAssembly;
                }

                if (argsVersion.Major < currentVersion.Major || (argsVersion.Major == currentVersion.Major && argsVersion.Minor <= currentVersion.Minor))
                {
                    return latestExtensibilityAssembly;
                }
            }

            return null;
        }

        /// <summary>
        /// An empty SecurityProvidersPath setting falls back to a SecurityProviders folder one
        /// level above the web root or the self-host base directory. A relative setting is anchored
        /// at the web root only in a web app; otherwise it resolves against the process's current
        /// directory.
        /// </summary>
        public IEnumerable<Type> GetRegisteredProviderFactories()
        {
            var path = ConfigurationManager.AppSettings[ProviderPathSetting];
            if (string.IsNullOrEmpty(path))
            {
                DiagContext.ReportService.TraceInformation(
                    "Cannot locale '{0}' setting in .config file, defaulting to relative path '{1}'", ProviderPathSetting,
                    DefaultProvidersPath);

                if (HttpContext.Current != null)
                {
                    // web app
                    path = Path.Combine(HttpContext.Current.Server.MapPath("~"), DefaultProvidersPath);
                }
                else
                {
                    // self-host
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"../SecurityProviders");
                }
            }
            else if (HttpContext.Current != null && !Path.IsPathRooted(path))
            {
                // A relative setting of a web app is taken relative to its root, as the default is.
                path = Path.Combine(HttpContext.Current.Server.MapPath("~"), path);
            }

            DiagContext.ReportService.TraceInformation("Reading custom provider assemblies from file system folder '{0}'", path);
            // OnError is given a handler that traces each stage's exceptions. Only non-abstract
            // types with a public parameterless constructor are kept, because GetFactory creates
            // them through Activator.CreateInstance. ToList runs the scan here, so the trace below
            // lists the actual result.
            var factories =
                new[] { path }.SelectMany(s => Directory.GetFiles(path))
                    .OnError(exception => DiagContext.ReportService.TraceError(exception.ToString()))
                    .Where(p => ".dll".Equals(Path.GetExtension(p), StringComparison.OrdinalIgnoreCase))
                    .Select(fullPath => Assembly.LoadFrom(fullPath))
                    .OnError(exception => DiagContext.ReportService.TraceError(exception.ToString()))
                    .SelectMany(assembly => assembly.GetTypes())
                    .OnError(exception => DiagContext.ReportService.TraceError(exception.ToString()))
                    .Where(type => typeof(ISecurityProviderFactory).IsAssignableFrom(type) &&
                                   !type.IsAbstract &&
                                   type.GetConstructor(Type.EmptyTypes) != null)
                    .ToList();
            DiagContext.ReportService.TraceInformation("Done reading custom provider factories '{0}'", string.Join(", ", factories.Select(type => type.Name).ToArray()));
            return factories;
        }

        /// <summary>
        /// The built-in entry comes first. Each factory is keyed by its full type name, which is
        /// the value CurrentProviderKey stores, and is labelled by its DisplayName attribute or
        /// else its type name.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetProviderList()
        {
            return new[]
            {
                new KeyValuePair<string, string>(BuiltinProviderKey, BuiltinProviderName)
            }
                .Concat(GetRegisteredProviderFactories()
                            .Select(factoryType => new KeyValuePair<string, string>(factoryType.FullName, GetDisplayName(factoryType))));
        }

        /// <summary>
        /// Returns the first matching attribute, inherited ones included, or null when there is
        /// none.
        /// </summary>
        private static T GetAttribute<T>(MemberInfo memberInfo) where T : class
        {
            var attributes = (T[])memberInfo.GetCustomAttributes(typeof(T), true);
            if (attributes.Length == 0)
            {
                return default(T);
            }
            return attributes[0];
        }

        private static string GetDisplayName(MemberInfo memberInfo)
        {
            var attribute = GetAttribute<DisplayNameAttribute>(memberInfo);
            if (attribute == null || string.IsNullOrEmpty(attribute.DisplayName))
            {
                return memberInfo.Name;
            }
            return attribute.DisplayName;
        }

        private static string GetDescription(MemberInfo memberInfo)
        {
            var attribute = GetAttribute<DescriptionAttribute>(memberInfo);
            if (attribute == null || string.IsNullOrEmpty(attribute.Description))
            {
                return "";
            }
            return attribute.Description;
        }

        private static bool IsPassword(MemberInfo memberInfo)
        {
            var attribute = GetAttribute<PasswordPropertyTextAttribute>(memberInfo);
            if (attribute == null)
            {
                return false;
            }
            return attribute.Password;
        }
        
        /// <summary>
        /// A setting is reported as bool only when the property has a public getter returning bool.
        /// Everything else, including write-only properties, is reported as string.
        /// </summary>
        private static Type GetSettingType(PropertyInfo propertyInfo)
        {
            var getter = propertyInfo.GetGetMethod();
            if (getter == null)
            {
                return typeof(string);
            }
            if (getter.ReturnType != typeof(bool))
            {
                return typeof(string);
            }
            return typeof(bool);
        }

        /// <summary>
        /// Stored under the bare ProviderFactory key of the SecurityProvider section. A missing
        /// entry reads as the built-in key, and assigning null removes the entry.
        /// </summary>
        public string CurrentProviderKey
        {
            get
            {
                string value;
                if (!_getConfig().Get(ConfigurationSection.SecurityProvider).TryGetValue(ConfigKeyProviderKey, out value))
                {
                    value = BuiltinProviderKey;
                }
                return value;
            }
            set
            {
                SaveSetting(null, ConfigKeyProviderKey, value);
            }
        }

        /// <summary>
        /// Exceptions while creating the custom provider are traced and swallowed, so the default
        /// provider then serves alone. Because the default is first in the chain, its tokens carry
        /// the chain suffix and the custom provider's tokens do not.
        /// </summary>
        public ISecurityProvider CreateProvider()
        {
            // Build client security providers chain

            var systemProvider = new DefaultSecurityProvider(_store.Value);
            ISecurityProvider customProvider = null;

            try
            {
                customProvider = CreateCustomProvider();
            }
            catch (Exception ex)
            {
                DiagContext.ReportService.TraceError("Failed to instantiate custom security provider due to exception '{0}'", ex);
            }

            if (customProvider == null)
            {
                return systemProvider;
            }

            return new SecurityProviderChain(systemProvider, customProvider);
        }
        
        public ISecurityProvider CreateCustomProvider()
        {
            var providerKey = CurrentProviderKey;
            if (string.IsNullOrEmpty(providerKey) || providerKey == BuiltinProviderKey)
            {
                return null;
            }
            // Flattens the Setting objects to name/value pairs. Declared settings that were never
            // stored arrive as empty strings, not as missing keys.
            var currentSettings = ReadSettings(providerKey).ToDictionary(x => x.Key, x => x.Value.Value);
            return CreateCustomProvider(providerKey, currentSettings);
        }

        public ISecurityProvider CreateCustomProvider(string providerKey, IDictionary<string, string> providerSettings)
        {
            if (string.IsNullOrEmpty(providerKey) || providerKey == BuiltinProviderKey)
            {
                return null;
            }

            // GetFactory rescans the folder and creates a fresh factory instance on each call. An
            // unknown key is traced and yields null.
            var factory = GetFactory(providerKey);

            if (factory != null)
            {
                return factory.Create(providerSettings);
            }
            return null;
        }

        public IDictionary<string, Setting> ReadSettings(string providerKey)
        {
            return ReadSettings(providerKey, GetFactory(providerKey));
        }


        /// <summary>
        /// The non-empty parts are joined with the delimiter, so ("A.Factory", "Host") gives
        /// "A.Factory$Host" and (null, "ProviderFactory") gives "ProviderFactory". A null value
        /// removes the key, and when the key is already absent nothing is written back.
        /// </summary>
        public void SaveSetting(string providerKey, string settingName, string value)
        {
            var name = string.Join(PropertyKeyPropDelimiter, new[] { providerKey, settingName }.Where(s => !string.IsNullOrEmpty(s)).ToArray());
            var config = _getConfig().Get(ConfigurationSection.SecurityProvider);
            if (value == null)
            {
                if (!config.ContainsKey(name))
                {
                    return;
                }
                config.Remove(name);
            }
            else
            {
                config[name] = value;
            }
            _getConfig().Set(ConfigurationSection.SecurityProvider, config);
        }

        private ISecurityProviderFactory GetFactory(string providerKey)
        {
            var factory = GetRegisteredProviderFactories()
                .Where(type => type.FullName == providerKey)
                .Select(type => (ISecurityProviderFactory)Activator.CreateInstance(type))
                .OnError(exception => DiagContext.ReportService.TraceError("Failed to instantiate factory '{0}'.\r\n Exception '{1}'", providerKey, exception))
                .FirstOrDefault();
            if (factory == null)
            {
                DiagContext.ReportService.TraceError("Failed to locate factory '{0}'", providerKey);   
            }
            return factory;
        }

        private IDictionary<string, Setting> ReadSettings(string providerKey, ISecurityProviderFactory factory)
        {
            if (string.IsNullOrEmpty(providerKey) || providerKey == BuiltinProviderKey)
            {
                return new Dictionary<string, Setting>();
            }
            // Only keys under "providerKey$" are taken, with that prefix cut off, so
            // "A.Factory$Host" becomes "Host".
            var currentSettings = _getConfig().Get(ConfigurationSection.SecurityProvider)
                .Where(pair => pair.Key.StartsWith(providerKey + PropertyKeyPropDelimiter))
                .ToDictionary(pair => pair.Key.Substring(providerKey.Length + PropertyKeyPropDelimiter.Length), pair => pair.Value);

            // Only names the factory declares are returned, so stored values under undeclared
            // names are not listed. With no factory this list starts empty.
            var names = (factory == null) ? new string[] {} : factory.GetSupportedSettings();

            // For this one factory, stored keys beginning with UserContextPrefix are listed as
            // well, even though the factory does not declare them.
            if (providerKey == "QuaveRen.Server.ActiveDirectorySecurityProvider.ActiveDirectorySecurityProviderFactory")
            {
                // We support reading user context properties in the security provider config
                // The names for user context properties need to be read from the db
                names = names.Concat(currentSettings.Keys.Where(x => x.StartsWith(UserContextPrefix))).ToArray();
            }

            // Names must be distinct, because ToDictionary throws ArgumentException on a repeated
            // key.
            return names.ToDictionary(s => s, name =>
            {
                string value;
                if (!currentSettings.TryGetValue(name, out value))
                {
                    value = string.Empty;
                }
                var displayName = GetSettingDisplayName(factory, name);
                var description = GetSettingDescription(factory, name);
                var isPassword = GetSettingIsPassword(factory, name);
                return new Setting(name, value, displayName, description, isPassword, GetSettingType(factory, name));
            });
        }

        private static string GetSettingDisplayName(ISecurityProviderFactory factory, string name)
        {
            return GetSettingMetadata(factory, name, GetDisplayName, name);
        }

        private static string GetSettingDescription(ISecurityProviderFactory factory, string name)
        {
            return GetSettingMetadata(factory, name, GetDescription, string.Empty);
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
        /// A property matches when its name equals the setting name with spaces removed, or its
        /// display name equals the setting name, both ignoring case; "Server Url" finds property
        /// ServerUrl. With no match the given default is used, such as the name itself for the
        /// display name.
        /// </summary>
        private static TResult GetSettingMetadata<TResult>(ISecurityProviderFactory factory, string name, Func<PropertyInfo, TResult> selector, TResult defaultValue)
        {
            var propertyInfo = factory
                .GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(x => string.Compare(x.Name, RemoveSpaces(name), 
                    StringComparison.InvariantCultureIgnoreCase)==0 
                    || string.Compare(GetDisplayName(x), name, StringComparison.InvariantCultureIgnoreCase)==0);
            if (propertyInfo == null)
            {
                return defaultValue;
            }
            return selector(propertyInfo);
        }

        private static string RemoveSpaces(string value)
        {
            return value.Replace(" ", "");
        }
    }
}
