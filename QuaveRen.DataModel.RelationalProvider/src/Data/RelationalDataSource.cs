using System;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.RelationalProvider.Data
{
    /// <summary>
    /// A data source reached through a data provider of the registry ("SQLITE", "POSTGRESQL", ...).
    /// </summary>
    public class RelationalDataSource : DataSource
    {
        public RelationalDataSource()
        {
        }

        public RelationalDataSource(string name, string provider, string connectionString)
        {
            Name = name;
            Provider = provider;
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Gets the data provider named by <see cref="DataSource.Provider"/>.
        /// </summary>
        public DataProviderFactory ProviderFactory
        {
            get
            {
                if (string.IsNullOrEmpty(Provider))
                {
                    throw new InvalidOperationException(string.Format("The data source '{0}' names no data provider.", Name));
                }

                return DataProviderRegistry.GetFactory(Provider);
            }
        }

        /// <summary>
        /// Returns a copy of the data source.
        /// </summary>
        public RelationalDataSource Clone()
        {
            return new RelationalDataSource(Name, Provider, ConnectionString) { Description = Description };
        }

        /// <summary>
        /// Returns a new, closed connection of the data provider. A "provider=..." entry of the
        /// connection string (the form the admin site's connection panels write) is left out.
        /// </summary>
        public override IDbConnection CreateConnection()
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = ConnectionString };
            if (!builder.Remove("provider"))
            {
                return ProviderFactory.CreateConnection(ConnectionString);
            }

            return ProviderFactory.CreateConnection(builder.ConnectionString);
        }
    }
}
