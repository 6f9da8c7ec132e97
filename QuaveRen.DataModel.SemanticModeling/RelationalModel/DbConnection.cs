using System.Collections.Generic;
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  /// <summary>
  /// Wraps a native connection together with the factory that made it, so commands and schema calls
  /// use the same provider.
  /// </summary>
  public sealed class DbConnection : IRelationalDbConnection
  {
    #region Fields (2) 

    private readonly System.Data.Common.DbConnection _connection;
    private readonly DataProviderFactory _factory;

    #endregion Fields 

    #region Constructors (1) 

    /// <summary>
    /// Initializes a new instance of the <see cref="DbConnection" /> class.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="factory">The factory.</param>
    public DbConnection(System.Data.Common.DbConnection connection, DataProviderFactory factory)
    {
      // Neither argument is checked; a null connection fails only on first use.
      _connection = connection;
      _factory = factory;
    }

    #endregion Constructors 

    #region Properties (8) 

    /// <summary>
    /// Exposed so commands can attach the native connection.
    /// </summary>
    public System.Data.Common.DbConnection UnderlayingConnection
    {
      get
      {
        return _connection;
      }
    }

    /// <summary>
    /// Gets or sets the connection string.
    /// </summary>
    /// <value>
    /// The connection string.
    /// </value>
    public string ConnectionString
    {
      get
      {
        return _connection.ConnectionString;
      }
      set
      {
        _connection.ConnectionString = value;
      }
    }

    /// <summary>
    /// Gets the time (in seconds) to wait while trying to establish a connection before terminating the attempt and generating an error.
    /// </summary>
    /// <value>
    /// The connection timeout.
    /// </value>
    public int ConnectionTimeout
    {
      get
      {
        return _connection.ConnectionTimeout;
      }
    }

    /// <summary>
    /// Gets the state.
    /// </summary>
    /// <value>
    /// The state.
    /// </value>
    public ConnectionState State
    {
      get
      {
        // The native state is mapped to the engine's own enum.
        return _connection.State.Convert();
      }
    }

    /// <summary>
    /// Gets the name of the current data source.
    /// </summary>
    /// <value>
    /// The name of the data source.
    /// </value>
    public string DataSource
    {
      get
      {
        return _connection.DataSource;
      }
    }

    /// <summary>
    /// Gets the name of the current database after a connection is opened, or the database name specified in the connection string before the connection is opened.
    /// </summary>
    /// <value>
    /// The name of the database.
    /// </value>
    public string Database
    {
      get
      {
        return _connection.Database;
      }
    }

    /// <summary>
    /// Gets a string that contains the version of the instance of the database.
    /// </summary>
    /// <value>
    /// The server version.
    /// </value>
    public string ServerVersion
    {
      get
      {
        // Some providers throw when the connection is closed; the failure is logged and an empty
        // string is returned instead of the exception.
        try
        {
          return _connection.ServerVersion;
        }
        catch (System.Exception e)
        {
          DiagContext.Engine.TraceWarning(
            "Retrieving server version for {0} native connection failed. Original error message: {1}",
            _connection.GetType().Name, e.Message);

          return string.Empty;
        }
      }
    }

    #endregion Properties 

    #region Other Members (6) 

    /// <summary>
    /// Begins the database transaction.
    /// </summary>
    /// <returns></returns>
    public IDbTransaction BeginTransaction()
    {
      // The connection must be open; the returned wrapper owns the native transaction.
      return new DbTransaction(UnderlayingConnection.BeginTransaction());
    }

    /// <summary>
    /// Closes this instance.
    /// </summary>
    public void Close()
    {
      _connection.Close();
    }

    /// <summary>
    /// Creates the command.
    /// </summary>
    /// <returns></returns>
    public IDbCommand CreateCommand()
    {
      // New commands start without a transaction; the wrapper's Connection property stays null
      // until set, though the native command is already bound.
      return new DbCommand(UnderlayingConnection.CreateCommand(), null, _factory);
    }

    /// <summary>
    /// Opens this instance.
    /// </summary>
    public void Open()
    {
      _connection.Open();
    }

    /// <summary>
    /// A new schema provider is created for each call, so no schema state is cached between calls.
    /// </summary>
    public IEnumerable<SchemaItem> GetDataSourceSchema(SchemaType schemaType)
    {
      return _factory.CreateSchemaProvider().GetSchema(_connection, schemaType);
    }

    public IEnumerable<SchemaItem> GetDataSourceSchema(SchemaType schemaType, ISchemaFilter filter)
    {
      return _factory.CreateSchemaProvider().GetSchema(_connection, schemaType, filter);
    }

    public void Dispose()
    {
      // Disposing the wrapper disposes the native connection it owns.
      _connection.Dispose();
    }

    #endregion Other Members 
  }
}
