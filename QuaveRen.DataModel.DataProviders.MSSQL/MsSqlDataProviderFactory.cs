using System;
using System.Data.Common;
using System.Data.SqlClient;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    /// <summary>
    /// SQL Server data provider component which provides connection, schema and syntax functions for MSSQL data source.
    /// </summary>
    /// <example>
    /// <code><![CDATA[
    /// var connection = this.ResourceManager.CreateNewConnection(SqlProviderTypes.SQLCLIENT);
    /// connection.PropertyValues.Add(ConnectionStringBuilder.Keywords.DataSource, @".\sqlexpress"); // SqlInstanceName
    /// connection.PropertyValues.Add(ConnectionStringBuilder.Keywords.IntegratedSecurity, true); // UseIntegratedAuthentication
    /// connection.PropertyValues.Add(ConnectionStringBuilder.Keywords.InitialCatalog, "AdventureWorks"); // Database
    /// connection.PropertyValues.Add(ConnectionStringBuilder.Keywords.ConnectTimeout, 15); // ConnectionTimeout
    /// connection.PropertyValues.Add("User ID", "sa"); // Login
    /// connection.PropertyValues.Add(ConnectionStringBuilder.Keywords.Password, "<password>"); // Password
    /// this.ResourceManager.AddConnection(connection);
    /// ]]></code>
    /// </example>
    public sealed class MsSqlDataProviderFactory : DataProviderFactory
    {
        /// <summary>
        /// Returns the name of the SqlClient provider for MS SQL Server.
        /// </summary>
        /// <returns>The name of the SqlClient provider for MS SQL Server.</returns>
        public override string Name
        {
            get { return "SQLCLIENT"; }
        }

        /// <summary>
        /// Creates a <see cref="MsSqlSyntaxProvider"/> object.
        /// </summary>
        /// <returns>A <see cref="MsSqlSyntaxProvider"/> object.</returns>
        public override SyntaxProvider CreateSyntaxProvider()
        {
            return new MsSqlSyntaxProvider();
        }

        /// <summary>
        /// Creates a <see cref="MsSqlStatisticsProvider"/> object.
        /// </summary>
        /// <returns>A <see cref="MsSqlStatisticsProvider"/> object.</returns>
        public override StatisticsProvider CreateStatisticsProvider()
        {
            return new MsSqlStatisticsProvider(CreateSyntaxProvider());
        }

        /// <summary>
        /// Creates a <see cref="MsSqlSchemaProvider"/> object.
        /// </summary>
        /// <returns>A <see cref="MsSqlSchemaProvider"/> object.</returns>
        public override SchemaProvider CreateSchemaProvider()
        {
            return new MsSqlSchemaProvider();
        }

        /// <summary>
        /// Returns the <see cref="SqlClientFactory"/> for MS SQL Server.
        /// </summary>
        /// <returns>The <see cref="SqlClientFactory"/> for MS SQL Server.</returns>
        public override DbProviderFactory CreateDbProviderFactory()
        {
            return SqlClientFactory.Instance;
        }

        /// <summary>
        /// Creates a connection associated with MS SQL Server SqlClient provider.
        /// </summary>
        /// <param name="connectionString">Expression for string to be used for database connection.</param>
        /// <returns>A <see cref="IDbConnection"/> for a MS SQL Server SqlClient provider.</returns>
        public override IDbConnection CreateConnection(string connectionString)
        {
            // The provider factory can return null, so that case is turned into an exception
            // before the connection string is set.
            var connection = CreateDbProviderFactory().CreateConnection();
            if (connection == null)
            {
                throw new InvalidOperationException();
            }
            connection.ConnectionString = connectionString;
            // The factory passes itself in so the connection can create commands and schema
            // providers for this same provider.
            return new MsSqlConnection(connection, this);
        }

        /// <summary>
        /// Creates a <see cref="IRelationalDataParameter"/> for MS SQL Server SqlClient provider.
        /// </summary>
        /// <returns>A <see cref="IRelationalDataParameter"/> for MS SQL Server SqlClient provider.</returns>
        public override IRelationalDataParameter CreateParameter()
        {
            // The SqlClient factory's parameter is wrapped so DateTime values assigned to it are
            // rounded.
            var parameter = CreateDbProviderFactory().CreateParameter();
            return new MsSqlDataParameter(parameter);
        }
    }
}
