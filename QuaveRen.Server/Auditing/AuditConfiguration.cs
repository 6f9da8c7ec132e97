using System;
using System.Collections.Generic;
using System.Globalization;
using QuaveRen.Server.Configuration;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents audit configuration.
    /// </summary>
    public sealed class AuditConfiguration
    {
        /// <summary>
        /// Key value cleanup Id configuration element name.
        /// </summary>
        private const string CleanupPolicyIdKey = "CleanupPolicyId";

        /// <summary>
        /// Key data provider configuration element name.
        /// </summary>
        private const string DataProviderKey = "DataProvider";

        /// <summary>
        /// Key connection string configuration element name.
        /// </summary>
        private const string ConnectionStringKey = "ConnectionString";

        /// <summary>
        /// Key turned on configuration element name.
        /// </summary>
        private const string IsTurnedOnKey = "IsTurnedOn";

        /// <summary>
        /// Key expiration configuration element name.
        /// </summary>
        private const string ExpiresAfterKey = "ExpiresAfter";

        /// <summary>
        /// Default expiration value.
        /// </summary>
        private const int DefaultExpirationValue = 30;

        /// <summary>
        /// Default turned on value.
        /// </summary>
        private const bool DefaultIsTurnedOnValue = false;

        /// <summary>
        /// The configuration service.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditConfiguration"/> class.
        /// </summary>
        /// <param name="configuration">The configuration service.</param>
        /// <exception cref="System.ArgumentException">Throws if the configuration service is null.</exception>
        public AuditConfiguration(IConfiguration configuration)
        {
            // A null service is rejected with ArgumentException rather than ArgumentNullException,
            // so callers catching the latter type will not see it.
            if (configuration == null)
            {
                throw new ArgumentException("The configuration service not found to get the audit configuration.");
            }

            _configuration = configuration;
            // Settings are read once here; later changes to the configuration store are not seen
            // by this instance until a new one is built.
            var configurationData = _configuration.Get(ConfigurationSection.Audit);

            // Missing keys leave DataProvider, ConnectionString and CleanupPolicyId null, which
            // the logger treats as "nowhere to write".
            if (configurationData.ContainsKey(DataProviderKey))
            {
                DataProvider = configurationData[DataProviderKey];
            }

            if (configurationData.ContainsKey(ConnectionStringKey))
            {
                ConnectionString = configurationData[ConnectionStringKey];
            }

            if (configurationData.ContainsKey(CleanupPolicyIdKey))
            {
                CleanupPolicyId = configurationData[CleanupPolicyIdKey];
            }

            // Only the text "true" in any letter case turns auditing on; a missing key, "1" or
            // "yes" all leave it off.
            IsTurnedOn = configurationData.ContainsKey(IsTurnedOnKey) &&
                         configurationData[IsTurnedOnKey].Equals("true", StringComparison.InvariantCultureIgnoreCase);

            int expireAfter;
            // A missing or non-numeric value falls back to 30; a parsed value is taken as is, so
            // zero or a negative number is kept.
            ExpiresAfter = configurationData.ContainsKey(ExpiresAfterKey) ?
                (int.TryParse(configurationData[ExpiresAfterKey], out expireAfter) ? expireAfter : DefaultExpirationValue) : DefaultExpirationValue;
        }

        /// <summary>
        /// Gets or sets the data provider used in the audit database.
        /// </summary>
        public string DataProvider { get; set; }

        /// <summary>
        /// Gets or sets the connection string used by the audit database.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets which database cleanup policy applied.
        /// </summary>
        public int ExpiresAfter { get; set; }

        /// <summary>
        /// Gets or sets whether the audit log is turned on.
        /// </summary>
        public bool IsTurnedOn { get; set; }

        /// <summary>
        /// Gets or sets the Id of the policy that be used to clear the audit DB.
        /// </summary>
        public string CleanupPolicyId { get; set; }

        /// <summary>
        /// The audit model Id.
        /// </summary>
        public static Guid SemanticModelId
        {
            get { return new Guid("{EA592C7D-FF37-4889-8458-28A9CFD20F1B}"); }
        }

        /// <summary>
        /// Saves the configuration data.
        /// </summary>
        public void Save()
        {
            // Every property is written back, so a null DataProvider or CleanupPolicyId is saved
            // as a null entry rather than being left out.
            var data = new Dictionary<string, string>
                {
                    { DataProviderKey, DataProvider },
                    { ConnectionStringKey, ConnectionString },
                    { ExpiresAfterKey, ExpiresAfter.ToString(CultureInfo.InvariantCulture)},
                    { IsTurnedOnKey, IsTurnedOn.ToString()},
                    { CleanupPolicyIdKey, CleanupPolicyId }
                };

            // IsTurnedOn is saved through bool.ToString as "True" or "False", which the
            // case-insensitive read above accepts.
            _configuration.Set(ConfigurationSection.Audit, data);
        }
    }
}
