/*
 * Ties a reader to the command and connection it came from. Every member but Dispose passes
 * straight to the inner reader, and Dispose releases all three, so a caller given only the reader
 * frees the whole chain.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;

namespace QuaveRen.DataModel.RelationalProvider.Data
{
    /// <summary>
    /// A reader that closes its command and connection when it is disposed, for the readers the
    /// unit descriptions hand out.
    /// </summary>
    internal sealed class OwningDataReader : IDataReader
    {
        private readonly IDataReader _reader;
        private readonly IDbCommand _command;
        private readonly IDbConnection _connection;

        /// <summary>
        /// Takes ownership of all three objects. None may be null, since Dispose calls each without
        /// a check.
        /// </summary>
        public OwningDataReader(IDataReader reader, IDbCommand command, IDbConnection connection)
        {
            _reader = reader;
            _command = command;
            _connection = connection;
        }

        public int FieldCount
        {
            get { return _reader.FieldCount; }
        }

        public Type GetFieldType(int fieldIndex)
        {
            return _reader.GetFieldType(fieldIndex);
        }

        public string GetName(int fieldIndex)
        {
            return _reader.GetName(fieldIndex);
        }

        public int GetOrdinal(string fieldName)
        {
            return _reader.GetOrdinal(fieldName);
        }

        public object GetValue(int fieldIndex)
        {
            return _reader.GetValue(fieldIndex);
        }

        public IDataReader GetData(int fieldIndex)
        {
            return _reader.GetData(fieldIndex);
        }

        public IEnumerable<SchemaItem> GetSchema()
        {
            return _reader.GetSchema();
        }

        /// <summary>
        /// Reaching the end of the rows releases nothing; the connection stays open until Dispose.
        /// </summary>
        public bool Read()
        {
            return _reader.Read();
        }

        public bool NextResult()
        {
            return _reader.NextResult();
        }

        public void Dispose()
        {
            // Disposes the reader, then the command, then the connection, the reverse of how they
            // depend on each other, so nothing is closed while something built on it is still
            // open.
            _reader.Dispose();
            _command.Dispose();
            _connection.Dispose();
        }
    }
}
