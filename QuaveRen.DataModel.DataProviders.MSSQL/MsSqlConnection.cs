/*
 * Wraps a provider connection behind the relational connection interface. Most members pass
 * straight through to the wrapped connection, while commands, transactions and schema queries are
 * wrapped in the model's own types or handed to the factory's schema provider. The server version
 * is found lazily by a nested resolver. It runs the sp_helpdb stored procedure against the current
 * database, reads its compatibility_level column and maps that number to one of the version name
 * constants. If the connection was not open, the resolver opens it for the query and closes it
 * again afterwards.
 */
using System;
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using IDbConnection = System.Data.IDbConnection;
using DbTransaction = QuaveRen.DataModel.SemanticModeling.RelationalModel.DbTransaction;
using DbCommand = QuaveRen.DataModel.SemanticModeling.RelationalModel.DbCommand;
using DbConnection = System.Data.Common.DbConnection;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    /// <summary>
    /// Open, Close, Dispose and the pass-through properties all act on the same wrapped connection
    /// that UnderlayingConnection exposes, so a change made through either one is seen by both.
    /// </summary>
    internal sealed class MsSqlConnection : IRelationalDbConnection
    {
        private readonly DbConnection _connection;
        /// <summary>
        /// Used for two things: every command created here receives it, and every schema query
        /// creates a fresh schema provider from it.
        /// </summary>
        private readonly DataProviderFactory _factory;
        /// <summary>
        /// Null until ServerVersion is first read. Afterwards it holds the resolved name, including
        /// the unknown name when resolution failed, so later reads do not query the server again.
        /// </summary>
        private string _serverVersion;

        public MsSqlConnection(DbConnection connection, DataProviderFactory factory)
        {
            _connection = connection;
            _factory = factory;
        }

        public DbConnection UnderlayingConnection
        {
            get { return _connection; }
        }

        #region Implementation of IDbConnection

        public string ConnectionString
        {
            get { return _connection.ConnectionString; }
            set { _connection.ConnectionString = value; }
        }

        public int ConnectionTimeout
        {
            get { return _connection.ConnectionTimeout; }
        }

        public ConnectionState State
        {
            get { return _connection.State.Convert(); }
        }

        public string DataSource
        {
            get { return _connection.DataSource; }
        }

        public string Database
        {
            get { return _connection.Database; }
        }

        public string ServerVersion
        {
            get
            {
                if (_serverVersion == null)
                {
                    // The first read can cost a round trip to the server, and Resolve may open and
                    // close the connection to make it.
                    _serverVersion = CompatibilityResolver.Resolve(_connection);
                }
                return _serverVersion;
            }
        }

        public IDbTransaction BeginTransaction()
        {
            // The native transaction is begun on the wrapped connection, so that connection has to
            // be open by then.
            return new DbTransaction(UnderlayingConnection.BeginTransaction());
        }

        public void Close()
        {
            _connection.Close();
        }

        public IDbCommand CreateCommand()
        {
            return new DbCommand(UnderlayingConnection.CreateCommand(), null, _factory);
        }

        public void Open()
        {
            _connection.Open();
        }

        #endregion
        #region Implementation of IRelationalDbConnection

        public System.Collections.Generic.IEnumerable<SchemaItem> GetDataSourceSchema(SchemaType schemaType)
        {
            // A new schema provider is created on each call, and the query runs over the wrapped
            // connection.
            return _factory.CreateSchemaProvider().GetSchema(_connection, schemaType);
        }

        public System.Collections.Generic.IEnumerable<SchemaItem> GetDataSourceSchema(SchemaType schemaType, ISchemaFilter filter)
        {
            return _factory.CreateSchemaProvider().GetSchema(_connection, schemaType, filter);
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            _connection.Dispose();
        }

        #endregion

        private static class CompatibilityResolver
        {
            private const string CompatibilityLevel = "compatibility_level";

            /// <summary>
            /// After the null check, any exception thrown inside the try gives the unknown name.
            /// Examples are a failure to open, a missing compatibility_level column, or a DBNull
            /// level that Convert.ToInt32 rejects.
            /// </summary>
            public static string Resolve(IDbConnection connection)
            {
                if (connection == null)
                {
                    return MsSqlServerVersion.Unknown;
                }
                // Records whether this method opened the connection itself. The finally block then
                // closes only a connection it opened, and a connection the caller had already
                // opened stays open.
                bool openConnectionRequired = false;
                try
                {
                    if (connection.State != System.Data.ConnectionState.Open)
                    {
                        connection.Open();
                        openConnectionRequired = true;
                    }
                    using (var command = connection.CreateCommand())
                    {
                        // Only the first row of the first result set is read, and from it only the
                        // compatibility_level column.
                        command.CommandText = "sp_helpdb";
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@dbname";
                        parameter.Value = connection.Database;
                        command.Parameters.Add(parameter);
                        using (var reader = command.ExecuteReader())
                        {
                            // An empty result gives the unknown name, and the finally block still
                            // runs after this return.
                            if (!reader.Read())
                            {
                                return MsSqlServerVersion.Unknown;
                            }
                            var ordinalColumn = reader.GetOrdinal(CompatibilityLevel);
                            // A stored level of 100 converts to 100 and maps to the 2008 name. A
                            // level not listed below, such as 120, falls through to the unknown
                            // name.
                            var value = Convert.ToInt32(reader.GetValue(ordinalColumn));
                            switch (value)
                            {
                                case 110: // SQL Server 2012
                                    return MsSqlServerVersion.Server2012;
                                case 100: // SQL Server 2008
                                    return MsSqlServerVersion.Server2008;
                                case 90: // SQL Server 2005
                                    return MsSqlServerVersion.Server2005;
                                case 80: // SQL Server 2000
                                    return MsSqlServerVersion.Server2000;
                                default:
                                    return MsSqlServerVersion.Unknown;
                            }
                        }
                    }
                }
                catch
                {
                    return MsSqlServerVersion.Unknown;
                }
                finally 
                {
                    if (openConnectionRequired)
                    {
                        connection.Close(); // restore the connection state.
                    }
                }
            }

        }

        /// <summary>
        /// These strings are exactly what ServerVersion returns, so changing a value changes the
        /// version name every caller receives.
        /// </summary>
        internal static class MsSqlServerVersion
        {
            public const string Unknown = "unknown";
            public const string Server2000 = "MSSQL2000";
            public const string Server2005 = "MSSQL2005";
            public const string Server2008 = "MSSQL2008";
            public const string Server2012 = "MSSQL2012";
        }
    }
}
