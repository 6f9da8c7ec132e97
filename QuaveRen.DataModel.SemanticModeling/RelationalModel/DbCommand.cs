/*
 * Adapts an ADO.NET command to this library's command interface. Text, timeout and type go
 * straight to the native command. Connection and transaction are accepted only as the relational
 * wrappers, so that their native objects can be attached. Parameters, readers and new parameters
 * come from the provider factory given at construction.
 */
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  public sealed class DbCommand : IDbCommand
  {
    private readonly System.Data.Common.DbCommand _command;
    private readonly DataProviderFactory _factory;
    /// <summary>
    /// Wraps the native command's own parameter collection, so adding a parameter here also adds
    /// the native parameter.
    /// </summary>
    private readonly DataParameterCollection _parameters;

    private IRelationalDbConnection _connection;
    private IRelationalDbTransaction _transaction;

    /// <summary>
    /// Initializes a new instance of the <see cref="DbCommand" /> class.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="factory">The factory.</param>
    /// <exception cref="System.ArgumentNullException">
    /// command
    /// or
    /// factory
    /// </exception>
    public DbCommand(System.Data.Common.DbCommand command, DbTransaction transaction, DataProviderFactory factory)
    {
      if (command == null) { throw new System.ArgumentNullException("command"); }
      if (factory == null) { throw new System.ArgumentNullException("factory"); }

      _command = command;
      _transaction = transaction;
      _factory = factory;

      // A transaction given to the constructor is attached to the native command at once; a null
      // one leaves the native transaction as it was.
      if (_transaction != null)
      {
        _command.Transaction = _transaction.UnderlayingTransaction;
      }

      _parameters = new DataParameterCollection(_command.Parameters);
    }


    public string CommandText
    {
      get
      {
        return _command.CommandText;
      }
      set
      {
        _command.CommandText = value;
      }
    }

    public int CommandTimeout
    {
      get
      {
        return _command.CommandTimeout;
      }
      set
      {
        _command.CommandTimeout = value;
      }
    }

    public Data.CommandType CommandType
    {
      get
      {
        // Convert maps CommandType values between the ADO.NET and library enums in both
        // directions.
        return _command.CommandType.Convert();
      }
      set {
        _command.CommandType = value.Convert();
      }
    }

    public IDbConnection Connection
    {
      get
      {
        // Stays null until the setter runs, even when the native command was created from a
        // connection.
        return _connection;
      }
      set
      {
        var connection = value as IRelationalDbConnection;

        if (connection == null)
        {
          // Null and any other connection type are rejected, because the native connection has to
          // be reached through the wrapper.
          throw new System.ArgumentException("Connection must implement IRelationalDbConnection interface.");
        }

        _connection = connection;
        _command.Connection = _connection.UnderlayingConnection;
      }
    }

    public IDbTransaction Transaction
    {
      get
      {
        return _transaction;
      }
      set
      {
        var transaction = value as IRelationalDbTransaction;
        if (transaction == null)
        {
          throw new System.ArgumentException("Transaction must implement IRelationalDbTransaction interface.");
        }

        _transaction = transaction;
        _command.Transaction = _transaction.UnderlayingTransaction;
      }
    }

    public IDataParameterCollection Parameters
    {
      get {
        return _parameters;
      }
    }

    public IDataParameter CreateParameter()
    {
      // The new parameter is not added to Parameters; the caller has to Add it.
      return _factory.CreateParameter();
    }

    public void Cancel()
    {
      _command.Cancel();
    }

    public IDataReader ExecuteReader()
    {
      // The factory wraps the native reader and pairs it with a schema provider.
      return _factory.CreateDataReader(_command.ExecuteReader());
    }

    public IDataReader ExecuteReader(Data.CommandBehavior commandBehavior)
    {
      return _factory.CreateDataReader(
        _command.ExecuteReader(commandBehavior.Convert()));
    }

    public void Dispose()
    {
      _command.Dispose();
      // Only the native command is disposed; the connection and transaction are just dropped and
      // stay open for their owners.
      _connection = null;
      _transaction = null;
    }
  }
}
