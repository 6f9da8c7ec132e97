/*
 * Builds database connections from a connection string that may carry its data provider as a
 * provider=... entry. Create takes the provider from its argument or, when that is empty, from
 * ParseProvider. It then looks up a factory in DataProviderRegistry and hands that factory the
 * string after GetPureConnectionString has cut the provider entry out. Any failure in the lookup
 * or in creating the connection reaches the caller as an ArsException named
 * CannotCreateConnection. CreateSyntaxProvider uses the same registry to get a syntax provider.
 */
namespace QuaveRen.Server.Servicing
{
    using System;
    using System.Collections.Generic;

    using QuaveRen.DataModel.SemanticModeling.Data;
    using QuaveRen.DataModel.SemanticModeling.RelationalModel;
    using QuaveRen.Server.Errors;

    public class DbConnectionFactory : IDbConnectionFactory
    {
        public const string UnknownProvider = "Unknown";
        public const string ProviderKey = "provider";

        public IDbConnection Create(string connectionString, string dataProvider)
        {
            if (connectionString == null)
            {
                throw new ArsException("ConnectionStringNotProvided", "The connection string is not provided.");
            }

            if (string.IsNullOrEmpty(dataProvider))
            {
                dataProvider = ParseProvider(connectionString);
            }

            // The comparison ignores case, so an explicit "unknown" argument is rejected just like
            // a string that has no provider entry.
            if (string.Compare(dataProvider, UnknownProvider, StringComparison.OrdinalIgnoreCase) == 0)
            {
                throw new ArsException("ProviderNotSpecifiedInConnectionString", "The provider is not specified in the connection string.");
            }

            // The catch below also wraps the ArgumentException for an unregistered provider, so
            // callers see only an ArsException that carries the inner message text and no inner
            // exception.
            try
            {
                var factory = DataProviderRegistry.GetFactory(dataProvider);
                if (factory == null)
                {
                    throw new ArgumentException(string.Format("The provider \"{0}\" is not supported.", dataProvider), "dataProvider");
                }

                // The provider entry is stripped even when the provider came from the argument
                // rather than from the string.
                return factory.CreateConnection(GetPureConnectionString(connectionString));
            }
            catch (Exception ex)
            {
                throw new ArsException("CannotCreateConnection", ex.Message);
            }
        }

        public SyntaxProvider CreateSyntaxProvider(string dataProvider)
        {
            if (dataProvider == null)
            {
                throw new ArgumentNullException("dataProvider");
            }

            // This call is not wrapped in ArsException, so errors from the registry reach the
            // caller as thrown.
            return DataProviderRegistry.GetFactory(dataProvider).CreateSyntaxProvider();
        }

        public static string ParseProvider(string connectionString)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException("connectionString");
            }

            var parameters = new Dictionary<string, string>();
            // Entries with no '=' or with more than one '=' are skipped. Keys are lowercased and
            // trimmed, values are kept untrimmed, and a repeated key keeps its last value.
            // Example: " Provider =X;a=b" yields the provider "X".
            foreach (var parameter in connectionString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrEmpty(parameter) || parameter.IndexOf('=') == -1)
                {
                    continue;
                }

                var keyValuePair = parameter.Split('=');
                if (keyValuePair.Length != 2)
                {
                    continue;
                }

                var key = keyValuePair[0].ToLower().Trim();

                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                var value = keyValuePair[1];

                parameters[key] = value;
            }

            string provider;
            if (!parameters.TryGetValue(ProviderKey, out provider))
            {
                return UnknownProvider;
            }

            return provider;
        }

        /// <summary>
        /// Gets the connection string that does not contain the 'provider' keyword.
        /// </summary>
        /// <param name="connectionString">The connection string potentially containing 'provider' keyword.</param>
        /// <returns>The connection string do not containing 'provider' keyword.</returns>
        private string GetPureConnectionString(string connectionString)
        {
            // Finds the first "provider" in any case, then removes everything up to and including
            // the next ';', or to the end if there is none. Example: "Provider=SqlServer;Data
            // Source=x" gives index 0 and ';' at 18, so the result is "" + "Data Source=x".
            var index = connectionString.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(ProviderKey, StringComparison.Ordinal);

            if (index >= 0)
            {
                var endIndex = connectionString.IndexOf(';', index);
                if (endIndex < 0)
                {
                    return connectionString.Substring(0, index);
                }

                return connectionString.Substring(0, index) + connectionString.Substring(endIndex + 1);
            }

            return connectionString;
        }
    }
}
