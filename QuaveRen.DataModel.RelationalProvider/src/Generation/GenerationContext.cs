/*
 * Keeps one open connection and one foreign-key list per data source of a view while it is
 * generated, so each data source is opened and its keys read once. GetForeignKeys goes through
 * GetConnection, so reading keys opens the connection if it is not yet open. Dispose closes every
 * cached connection; the foreign-key lists stay cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.RelationalProvider.Generation
{
    /// <summary>
    /// The open connections and the schema read once while a data source view is generated.
    /// </summary>
    internal sealed class GenerationContext : IDisposable
    {
        /// <summary>
        /// Both caches are keyed by the Name of the found data source, not by the name passed in,
        /// with a null Name stored under the empty string.
        /// </summary>
        private readonly Dictionary<string, IRelationalDbConnection> _connections = new Dictionary<string, IRelationalDbConnection>();
        private readonly Dictionary<string, List<ForeignKey>> _foreignKeys = new Dictionary<string, List<ForeignKey>>();

        public GenerationContext(RelationalDataSourceView view, int? commandTimeout)
        {
            View = view;
            CommandTimeout = commandTimeout;
        }

        public RelationalDataSourceView View { get; private set; }

        public int? CommandTimeout { get; private set; }

        public RelationalDataSource GetDataSource(string name)
        {
            return DataSourceViewManager.FindDataSource(View, name);
        }

        /// <summary>
        /// Returns the open connection to the named data source, opening it on first use.
        /// </summary>
        public IRelationalDbConnection GetConnection(string dataSourceName)
        {
            var dataSource = GetDataSource(dataSourceName);
            IRelationalDbConnection connection;
            // Null is mapped to the empty string because a Dictionary throws on a null key.
            if (!_connections.TryGetValue(dataSource.Name ?? string.Empty, out connection))
            {
                connection = (IRelationalDbConnection)dataSource.CreateConnection();
                // If Open throws, the connection is disposed and not cached, so a later call tries
                // again with a new connection.
                try
                {
                    connection.Open();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }

                _connections.Add(dataSource.Name ?? string.Empty, connection);
            }

            return connection;
        }

        /// <summary>
        /// Returns every foreign key of the data source, read once.
        /// </summary>
        public IList<ForeignKey> GetForeignKeys(string dataSourceName)
        {
            var dataSource = GetDataSource(dataSourceName);
            List<ForeignKey> result;
            if (!_foreignKeys.TryGetValue(dataSource.Name ?? string.Empty, out result))
            {
                // The list is built on first use, and every later call returns this same instance,
                // so a caller's changes to it show in later calls.
                result = GetConnection(dataSourceName).GetDataSourceSchema(SchemaType.ForeignKeys).OfType<ForeignKey>().ToList();
                _foreignKeys.Add(dataSource.Name ?? string.Empty, result);
            }

            return result;
        }

        public void Dispose()
        {
            foreach (var connection in _connections.Values)
            {
                connection.Dispose();
            }

            // Clearing lets a second Dispose do nothing rather than dispose the same connections
            // again.
            _connections.Clear();
        }
    }
}
