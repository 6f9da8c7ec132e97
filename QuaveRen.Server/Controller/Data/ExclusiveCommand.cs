using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents a data command which involves exclusive locking mechanism.
    /// </summary>
    /// <typeparam name="TLock">The type of the lock.</typeparam>
    internal sealed class ExclusiveCommand<TLock> : DbCommand
        where TLock : ExclusiveLock, new()
    {
        /// <summary>
        /// Every member forwards to this wrapped command. Only the Execute methods add locking
        /// around the call.
        /// </summary>
        private readonly DbCommand _command;

        /// <summary>
        /// The lock taken by the first ExecuteReader: it is held while the rows are read and
        /// released when this command is disposed.
        /// </summary>
        private TLock _readerLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveCommand&lt;TLock&gt;"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        public ExclusiveCommand(DbCommand command)
        {
            // The given command is wrapped as is and becomes owned by this wrapper: disposing the
            // wrapper disposes it.
            _command = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveCommand&lt;TLock&gt;"/> class.
        /// </summary>
        public ExclusiveCommand()
            : this(commandText: null, connection: null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveCommand&lt;TLock&gt;"/> class.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        public ExclusiveCommand(SQLiteConnection connection)
            : this(commandText: null, connection: connection, transaction: null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveCommand&lt;TLock&gt;"/> class.
        /// </summary>
        /// <param name="commandText">The SQL statement to execute.</param>
        public ExclusiveCommand(string commandText)
            : this(commandText, connection: null, transaction: null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveCommand&lt;TLock&gt;"/> class.
        /// </summary>
        /// <param name="commandText">The SQL statement to execute.</param>
        /// <param name="connection">The database connection.</param>
        public ExclusiveCommand(string commandText, SQLiteConnection connection)
            : this(commandText, connection, transaction: null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExclusiveCommand&lt;TLock&gt;"/> class.
        /// </summary>
        /// <param name="commandText">The SQL statement to execute.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="transaction">The SQLite transaction.</param>
        public ExclusiveCommand(string commandText, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            // The parameterless constructor and the single-argument constructors end up here with
            // null text, connection or transaction. These can be set later through the properties.
            _command = new SQLiteCommand(commandText, connection, transaction);
        }

        /// <summary>
        /// Gets or sets the text of this <see cref="ExclusiveCommand&lt;TLock&gt;"/>.
        /// </summary>
        public override string CommandText
        {
            get { return _command.CommandText; }
            set { _command.CommandText = value; }
        }

        /// <summary>
        /// Gets or sets the wait time before terminating the attempt to execute the command.
        /// </summary>
        public override int CommandTimeout
        {
            get { return _command.CommandTimeout; }
            set { _command.CommandTimeout = value; }
        }

        /// <summary>
        /// Gets or sets how the <see cref="ExclusiveCommand&lt;TLock&gt;.CommandText"/> property is interpreted.
        /// </summary>
        public override CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        /// <summary>
        /// Gets or sets how command results are applied to the <see cref="DataRow"/> when used by the 
        /// Update method of <see cref="DbDataAdapter"/>.
        /// </summary>
        public override UpdateRowSource UpdatedRowSource
        {
            get { return _command.UpdatedRowSource; }
            set { _command.UpdatedRowSource = value; }
        }

        /// <summary>
        /// Gets or sets the database connection.
        /// </summary>
        public new SQLiteConnection Connection
        {
            // The cast expects a SQLite connection. A null connection passes through as null, but
            // a command from another provider, passed to the DbCommand constructor, would fail
            // here. The same applies to the other typed members.
            get { return (SQLiteConnection)_command.Connection; }
            set { _command.Connection = value; }
        }

        /// <summary>
        /// Gets or sets the database connection.
        /// </summary>
        protected override DbConnection DbConnection
        {
            // The base DbCommand.Connection routes through this override, so the typed and untyped
            // accessors share one connection.
            get { return _command.Connection; }
            set { _command.Connection = value; }
        }

        /// <summary>
        /// Gets the <see cref="SQLiteParameterCollection"/>.
        /// </summary>
        public new SQLiteParameterCollection Parameters
        {
            // Parameters added through either collection accessor land in the same wrapped
            // collection.
            get { return (SQLiteParameterCollection)_command.Parameters; }
        }

        /// <summary>
        /// Gets the collection of <see cref="DbParameter"/> objects.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection
        {
            get { return _command.Parameters; }
        }

        /// <summary>
        /// Gets or sets a SQLite transaction.
        /// </summary>
        public new SQLiteTransaction Transaction
        {
            get { return (SQLiteTransaction)_command.Transaction; }
            set { _command.Transaction = value; }
        }

        /// <summary>
        /// Gets or sets a SQLite transaction.
        /// </summary>
        protected override DbTransaction DbTransaction
        {
            get { return _command.Transaction; }
            set { _command.Transaction = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the command object should be visible in a customized interface
        /// control.
        /// </summary>
        public override bool DesignTimeVisible
        {
            get { return _command.DesignTimeVisible; }
            set { _command.DesignTimeVisible = value; }
        }

        /// <summary>
        /// Creates a prepared version of this <see cref="ExclusiveCommand&lt;TLock&gt;"/> on the source.
        /// </summary>
        public override void Prepare()
        {
            _command.Prepare();
        }

        /// <summary>
        /// Attempts to cancel the execution of a <see cref="ExclusiveCommand&lt;TLock&gt;"/>.
        /// </summary>
        public override void Cancel()
        {
            _command.Cancel();
        }

        /// <summary>
        /// Creates a new instance of a <see cref="SQLiteParameter"/> object.
        /// </summary>
        /// <returns>
        /// A <see cref="SQLiteParameter"/> object.
        /// </returns>
        public new SQLiteParameter CreateParameter()
        {
            return (SQLiteParameter)_command.CreateParameter();
        }

        /// <summary>
        /// Creates a new instance of a <see cref="DbParameter"/> object.
        /// </summary>
        /// <returns>A <see cref="DbParameter"/> object.</returns>
        protected override DbParameter CreateDbParameter()
        {
            return _command.CreateParameter();
        }

        /// <summary>
        /// Executes the command text against the connection.
        /// </summary>
        /// <returns>
        /// A <see cref="SQLiteDataReader" /> object.
        /// </returns>
        public new SQLiteDataReader ExecuteReader()
        {
            // TLock is created before the command runs and is held until this command is disposed,
            // even if execution throws, so it covers reading the rows too; callers dispose the
            // reader first. ReaderExclusiveLock lets up to MaxReadersCount callers in at once,
            // while WriterExclusiveLock admits one.
            _readerLock = _readerLock ?? new TLock();
            return (SQLiteDataReader)_command.ExecuteReader();
        }

        /// <summary>
        /// Executes the command text against the connection.
        /// </summary>
        /// <param name="behavior">One of the <see cref="CommandBehavior"/> values that specifies command behavior.</param>
        /// <returns>
        /// A <see cref="SQLiteDataReader" /> object.
        /// </returns>
        public new SQLiteDataReader ExecuteReader(CommandBehavior behavior)
        {
            _readerLock = _readerLock ?? new TLock();
            return (SQLiteDataReader)_command.ExecuteReader(behavior);
        }

        /// <summary>
        /// Executes a <see cref="DbCommand"/> against the connection.
        /// </summary>
        /// <param name="behavior">One of the <see cref="CommandBehavior"/> values that specifies command behavior.</param>
        /// <returns>
        /// A <see cref="DbDataReader" /> object.
        /// </returns>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            _readerLock = _readerLock ?? new TLock();
            return _command.ExecuteReader(behavior);
        }

        /// <summary>
        /// Executes an SQLite statement against the connection and returns the number of rows affected.
        /// </summary>
        /// <returns>
        /// The number of rows inserted, updated or deleted on success, -1 if the was no modifying statement.
        /// </returns>
        public override int ExecuteNonQuery()
        {
            // The lock is held for the whole statement and released when the using block exits,
            // whether or not it throws.
            using (new TLock())
            {
                return _command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds first result from executed SQLite statement.
        /// </summary>
        /// <returns>
        /// An <see cref="object"/>.
        /// </returns>
        public override object ExecuteScalar()
        {
            using (new TLock())
            {
                return _command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Frees unmanaged and manages resources.
        /// </summary>
        /// <param name="disposing">Should be <c>true</c> if managed resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            // On the finalizer path (disposing false) the wrapped command is not touched, because
            // other managed objects may already have been finalized.
            if (disposing)
            {
                _command.Dispose();
                if (_readerLock != null)
                {
                    _readerLock.Dispose();
                }
            }
        }
    }
}
